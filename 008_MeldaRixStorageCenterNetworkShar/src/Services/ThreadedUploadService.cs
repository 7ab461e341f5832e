/*
 * Serves the two steps of a chunked upload through ProcessUploadData. HandleUploadData reads file
 * data from the request and saves the job, and HandleUploadFinish saves the completed file and
 * returns its item. Each call creates a fresh ProcessUploadData and runs parsing, validation, job
 * lookup and target path resolution in the same order. After finishing, an upload event is
 * published, and a failure there is only logged. The remaining helpers format JSON success text.
 */
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public class ThreadedUploadService : IThreadedUploadService
    {
        private readonly ICicoService _cicoService;
        private readonly IConnectorEventHandler _eventHandler;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly ILogger<ThreadedUploadService> _logger;

        public ThreadedUploadService(
            ICicoService cicoService,
            IConnectorEventHandler connectorEventHandler,
            IMeldaRixClientFactory meldaRixClientFactory,
            ILogger<ThreadedUploadService> logger)
        {
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _eventHandler = connectorEventHandler ?? throw new ArgumentNullException(nameof(connectorEventHandler));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// No exception is caught here, so a failing step propagates to the caller; the JSON "OK"
        /// is returned only when every step completes.
        /// </summary>
        public async Task<IResult> HandleUploadData(IHttpContextWrapper httpContext)
        {
            ProcessUploadData processupload = new ProcessUploadData(_cicoService);
            processupload.ParseParameters(httpContext);
            processupload.ValidateParameters();
            processupload.GetAndValidateUploadJob();
            processupload.GetTargetPath();

            await processupload.GetFileData(httpContext);

            processupload.SaveJob(httpContext);

            // Let the fileUpload page know that all is well / we are still waiting for more data...
            string messageContent = ApiHelper.ConvertSuccess(OutputFormat.Json, "OK");

            return ApiResult.Ok(messageContent, "application/json");
        }

        /// <summary>
        /// After the shared steps, it reads the uploaded file hash and saves the file instead of
        /// reading more data. The response item is built before publishing, so a failure while
        /// publishing leaves the response unchanged.
        /// </summary>
        public async Task<IResult> HandleUploadFinish(IHttpContextWrapper httpContext)
        {
            ProcessUploadData processupload = new ProcessUploadData(_cicoService);

            processupload.ParseParameters(httpContext);
            processupload.ValidateParameters();
            processupload.GetAndValidateUploadJob();
            processupload.GetTargetPath();
            processupload.GetUploadedFileHash();
            await processupload.SaveUploadedFile();

            var uploadedItem = processupload.GetUploadedItem();
            var item = processupload.GetCompoundResponseItem(uploadedItem);


            try
            {
                NetworkShareSerializer nsObj = new NetworkShareSerializer();
                // Publishing rebuilds the item from the file system: the path decrypted from
                // FileID is read back, converted to OData against the request URL, mapped to a
                // client Item and sent with its size, hash and the "CIFS" label.
                var fullpath = FileUtility.GetDecryptedFolderPathById(uploadedItem.FileID);
                var fsItem = FileUtility.Get(fullpath);
                var (meldaRixClient, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();
                var oDataItem = nsObj.ToOData(fsItem, httpContext.Request.Url);

                var mapper = SFClientModelMapper.GetMapper();
                await _eventHandler.PublishConnectorUploadEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(oDataItem), uploadedItem.Size, uploadedItem.Hash, "CIFS", user);
            }
            catch(Exception ex)
            {
                // not going to fail the job, just not publish
                _logger.LogWarning(ex, "Failed to publish event.");
            }

            // Let the fileUpload page know that all is well, the upload has been finished...
            string messageContent = ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, "item", new CompoundResponse[] { item });

            return ApiResult.Ok(messageContent, "application/json");
        }
        
        /// <summary>
        /// Wraps the message as UTF-8 application/json content in a response that keeps the default
        /// status, 200 OK.
        /// </summary>
        private HttpResponseMessage GetResponseMessage(string message)
        {
            return new HttpResponseMessage
            {
                Content = new StringContent(message, Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Puts the single item into a one-element array so it is formatted like
        /// HandleUploadFinish's JSON output.
        /// </summary>
        public string WriteSuccessCompoundArray(string structureName, CompoundResponse item)
        {
            CompoundResponse[] items = new CompoundResponse[1];
            items[0] = item;

            return ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, structureName, items);
        }

        /// <summary>
        /// Formats any value as a JSON success message, the same way HandleUploadData formats "OK".
        /// </summary>
        public string WriteSuccess(object value)
        {
            return ApiHelper.ConvertSuccess(OutputFormat.Json, value);
        }
    }
}

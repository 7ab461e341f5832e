/*
 * Exposes the two network-share upload endpoints: one stores a single chunk, the other completes
 * the upload and returns the new item. Each call builds a fresh ProcessUploadData and drives its
 * steps in the required order, so no upload state is kept between requests apart from what the job
 * stores. Completion also publishes an upload event, and a failure there is only logged. Response
 * bodies are JSON built by ApiHelper.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Models.Request;
using MeldaRix.Extensions.Security;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers
{
    public interface IThreadedUploadService
    {
        HttpResponseMessage HandleUploadData(HttpRequestMessage request);
        Task<HttpResponseMessage> HandleUploadFinish(HttpRequestMessage request);
    }

    public class ThreadedUploadService : IThreadedUploadService
    {
        private readonly ICicoService _cicoService;
        private readonly IConnectorEventHandler _eventHandler;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly ILogger<ThreadedUploadService> _logger;

        /// <summary>
        /// Wires concrete defaults. The other constructor accepts supplied collaborators and
        /// rejects null for each one.
        /// </summary>
        public ThreadedUploadService(ICicoService cicoService) : this(cicoService, new ConnectorEventHandler(), new MeldaRixClientFactory(), new SzcLogger<ThreadedUploadService>())
        {
        }

        public ThreadedUploadService(ICicoService cicoService, IConnectorEventHandler connectorEventHandler, IMeldaRixClientFactory meldaRixClientFactory, ILogger<ThreadedUploadService> logger)
        {
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _eventHandler = connectorEventHandler ?? throw new ArgumentNullException(nameof(connectorEventHandler));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Any exception from a step reaches the caller. On success the body is a JSON success
        /// value holding "OK".
        /// </summary>
        public HttpResponseMessage HandleUploadData(HttpRequestMessage request)
        {
            ProcessUploadData upload = new ProcessUploadData(_cicoService);
            upload.ParseParameters(request);
            upload.ValidateParameters();
            upload.GetAndValidateUploadJob();
            upload.GetTargetPath();
            upload.GetFileData(request);
            upload.SaveJob(request);
            return GetResponseMessage(WriteSuccess("OK"));
        }

        public async Task<HttpResponseMessage> HandleUploadFinish(HttpRequestMessage request)
        {
            ProcessUploadData upload = new ProcessUploadData(_cicoService);
            upload.ParseParameters(request);
            upload.ValidateParameters();
            upload.GetAndValidateUploadJob();
            upload.GetTargetPath();
            // The hash step must precede SaveUploadedFile, because it sets the local path that the
            // move reads.
            upload.GetUploadedFileHash();
            upload.SaveUploadedFile();
            ItemUpload uploadedItem = upload.GetUploadedItem();

            CompoundResponse item = upload.GetCompoundResponseItem(uploadedItem);

            // This runs after the file is already in place, so a failure is logged as a warning
            // and the success response is still returned.
            try
            {
                NetworkShareSerializer serializer = new NetworkShareSerializer();
                // The file id is decrypted back into a path so the item can be loaded and
                // serialized for the event.
                var relativePath = FileUtility.GetDecryptedFolderPathById(uploadedItem.FileID);
                var fsItem = FileUtility.Get(relativePath);
                var (client, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();

                var odataItem = serializer.ToOData(fsItem, request.RequestUri);
                await _eventHandler.PublishConnectorUploadEvent(client, SFClientModelMapper.GetMapper().Map<MeldaRix.Api.Client.Models.Item>(odataItem), uploadedItem.Size, uploadedItem.Hash, "CIFS", user);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish event.");
            }

            return GetResponseMessage(WriteSuccessCompoundArray("item", item));
        }

        private HttpResponseMessage GetResponseMessage(string message)
        {
            // No status code is set, so the response keeps HttpResponseMessage's default of 200
            // OK.
            var response = new HttpResponseMessage
            {
                Content = new StringContent(message, System.Text.Encoding.UTF8, "application/json")
            };
            return response;
        }

        public string WriteSuccessCompoundArray(string structureName, CompoundResponse item)
        {
            // Wraps the single item in a one-element array reported under structureName.
            CompoundResponse[] items =
            {
                item
            };
            return ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, structureName, items);
        }

        public string WriteSuccess(object value)
        {
            return ApiHelper.ConvertSuccess(OutputFormat.Json, value);
        }
    }
}

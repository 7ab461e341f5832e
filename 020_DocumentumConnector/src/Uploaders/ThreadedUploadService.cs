/*
 * Runs the two upload steps: HandleUploadData stores one chunk, and HandleUploadFinishAsync checks
 * the assembled file, uploads it and replies with the new item. Each call builds a fresh
 * ProcessUploadData and calls its steps in a fixed order, because each step reads fields set by
 * earlier ones; any step can throw and end the request. After the reply item is built, an upload
 * event is published, and a failure there is only logged.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DocumentumConnector.Mappers;
using DocumentumConnector.Util;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Api.Common;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;

namespace DocumentumConnector.Uploaders
{
    public class ThreadedUploadService
    {
        /// <summary>
        /// Shared serializer used to turn the fetched document into an OData item for the event.
        /// </summary>
        protected DocumentumSerializer ds = DocumentumSerializer.GetInstance();
        protected ConnectorEventHandler eventHandler = new ConnectorEventHandler();

        public HttpResponseMessage HandleUploadData(HttpRequestMessage request)
        {
            var processUploadData = new ProcessUploadData();
            processUploadData.ParseParameters(request); // ParseParameters gets called on every chunk
            processUploadData.ValidateParameters();
            processUploadData.GetAndValidateUploadJob(); // create job object
            processUploadData.GetTargetPath(); // task_id/name of docbase
            processUploadData.GetFileData(request); // the chunk data in stream form or whatever is passed in from request
            processUploadData.SaveJob(request); // process the chunk data into our ProcessUploadData object

            //all chunks get "OK"
            return GetResponseMessage(WriteSuccess("OK"));
        }

        public async Task<HttpResponseMessage> HandleUploadFinishAsync(HttpRequestMessage request)
        {
            var processUploadData = new ProcessUploadData();
            processUploadData.ParseParameters(request);
            processUploadData.ValidateParameters();
            processUploadData.GetAndValidateUploadJob();
            processUploadData.GetTargetPath();
            // The whole-file hash is checked before SaveUploadedFile, so a file with a mismatched
            // hash is never uploaded.
            processUploadData.GetUploadedFileHash();

            var documentObjectId = processUploadData.SaveUploadedFile();
            var itemUploaded = processUploadData.GetUploadedItem(documentObjectId);
            // This step records success and deletes the temp directory, so the event code below
            // relies only on the uploaded document's id.
            var item = processUploadData.GetCompoundResponseItem(itemUploaded);

            // Event publishing is best effort: any exception is logged at Info level and the
            // client still gets the item response.
            try
            {
                var documentInfo = DocumentumUtility.Get(itemUploaded.FileID);

                Item oDataItem = ds.ToOData(documentInfo);
                var sfClient = await ShareUtility.GetMeldaRixClientAsync();

                await eventHandler.PublishConnectorUploadEvent(sfClient, SFClientModelMapper.GetMapper().Map<MeldaRix.Api.Client.Models.Item>(oDataItem),
                    itemUploaded.Size, itemUploaded.Hash, "Documentum");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Incoming, "Failed to publish event. " + ex);
            }

            return GetResponseMessage(WriteSuccessCompoundArray("item", item));
        }

        private HttpResponseMessage GetResponseMessage(string message)
        {
            // The status code is left at the HttpResponseMessage default of 200 OK; failures reach
            // the client as thrown exceptions instead.
            return new HttpResponseMessage
            {
                Content = new StringContent(message, Encoding.UTF8, "application/json")
            };
        }

        public string WriteSuccessCompoundArray(string structureName, CompoundResponse item)
        {
            // The single item is wrapped in an array because the helper writes a named array of
            // compound items.
            var items = new[] { item };
            return ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, structureName, items);
        }

        public string WriteSuccess(object value)
        {
            return ApiHelper.ConvertSuccess(OutputFormat.Json, value);
        }
    }
}

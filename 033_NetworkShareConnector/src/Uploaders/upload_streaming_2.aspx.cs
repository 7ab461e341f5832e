/*
 * Handles one request of a chunked streaming upload to a network share. Page_Load checks the
 * session identity and whether the connector is enabled, then reads and validates the query
 * parameters. It passes the raw request body, and any multipart file, to the streaming upload
 * service. WriteResponse turns the service result into the client reply, and on final success
 * PublishUploadFinished raises one upload event per stored item. Each terminal reply calls
 * Response.End, which raises ThreadAbortException; Page_Load swallows that exception and its
 * finally block still does finish bookkeeping and temp-directory cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using AutoMapper;
using Brettle.Web.NeatUpload;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Internal;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Common;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using Microsoft.Extensions.Logging;

namespace NetworkShareConnector.Uploaders
{
    public class upload_streaming_2 : Page
    {
        /// <summary>
        /// Used as both the log message and the error body when no identity can be impersonated.
        /// </summary>
        private const string InvalidAuth = "upload_streaming_2.aspx: Invalid Auth";

        protected System.Web.UI.HtmlControls.HtmlForm form1;
        /// <summary>
        /// Bound from the page markup; a multipart file posted through it is mapped into the upload
        /// request only when HasFile is true.
        /// </summary>
        protected Brettle.Web.NeatUpload.InputFile Filedata;

        /// <summary>
        /// These collaborators are built afresh for each page instance, since WebForms creates a
        /// new instance per request.
        /// </summary>
        private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();
        private readonly IConnectorEventHandler _eventHandler = new ConnectorEventHandler();

        private readonly INetworkShareSerializer _ns = new NetworkShareSerializer();
        /// <summary>
        /// The streaming upload service receives the CICO service from CicoClientWrapper and does
        /// the chunk storage and assembly behind UploadFiles.
        /// </summary>
        private readonly IStreamingUploadService _uploadService = new StreamingUploadService(NetworkShareConnector.CICO.CicoClientWrapper.CreateCicoService());
        private readonly IMeldaRixClientFactory _meldaRixClientFactory = new MeldaRixClientFactory();
        private readonly IAuthService _authService = new AuthService();
        private readonly IMapper _mapper = Mappers.NeatUploadMapper.GetMapper();
        /// <summary>
        /// Static, so one logger serves every request.
        /// </summary>
        private static readonly ILogger<upload_streaming_2> _logger = new SzcLogger<upload_streaming_2>();

        protected void Page_Load(object sender, EventArgs e)
        {
            // Discards anything already buffered, so the body holds only the status text written
            // below.
            Response.Clear();
            // The principal has to be set from the session cookie before ValidateAuth tries to
            // impersonate it.
            Util.Auth.SetCurrentPrincipalFromSessionCookie();
            ValidateAuth();

            // A preflight OPTIONS request ends here, after the auth probe, with an empty body.
            if (Page.Request.HttpMethod == "OPTIONS")
            {
                Response.End();
            }

            if (!MeldaRix.Libraries.V6Compatibility.V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.NetworkShareConnectorOptions>().IsEnabled)
            {
                // The ODataException carries a Forbidden status and stops the request before any
                // parameter is read.
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "This functionality is disabled");
            }

            // GetUploadParams and both validators run outside the try block, so their failures
            // skip the finally cleanup. ValidateIsPost and ValidateParameters end the response on
            // bad input.
            StreamingUploadParams uploadParams = GetUploadParams();
            ValidateIsPost(uploadParams.UploadId);
            ValidateParameters(uploadParams.UploadId, uploadParams.ParentId);
            
            // Stays empty unless WriteResponse reaches the Finish branch, and its value is what
            // the finally block records.
            string finalStatus = string.Empty;
            StreamingUploadResult uploadResult = null;
            try
            {
                var uploadContext = new StreamingUploadRequest(uploadParams,
                    Filedata.HasFile ? _mapper.Map<MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels.InputFile>(Filedata) : null,
                    Request.TotalBytes, Request.InputStream);
                
                // Returns a result whose Status selects the reply path in WriteResponse.
                uploadResult = _uploadService.UploadFiles(uploadContext);
                
                // For chunk and failure statuses, WriteResponse ends the response, so this
                // assignment is skipped and the abort goes to the empty ThreadAbortException
                // handler.
                finalStatus = WriteResponse(uploadResult, uploadParams.UploadId, finalStatus);
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (ApplicationException aex)
            {
                // The exception message is passed on to the client because it describes a
                // condition the uploader can act on.
                _logger.LogError(aex, "upload-streaming-2 :: Application Exception thrown");
                //return an error to the user - they need to know what the problem is
                SendErrorMessage("Error in upload-streaming-2.aspx - '" + aex.Message + "'",
                    string.Format("Server: {0}\r\nRequest: {1}\r\n\r\nException:\r\n\r\n{2}",
                        Request.Url.Host, Page.Request.RawUrl, aex));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "upload-streaming-2 :: Exception thrown");
                //return an error to the user - they need to know what the problem is
                SendErrorMessage("Unhandled exception in upload-streaming-2.aspx - '" + ex.Message + "'",
                    string.Format("Server: {0}\r\nRequest: {1}\r\n\r\nException:\r\n\r\n{2}",
                        Request.Url.Host, Page.Request.RawUrl, ex));
            }
            finally
            {
                // The finally block also runs after a Response.End abort, so a request with finish
                // set is recorded as finished whether it succeeded, failed or threw. FileSize is
                // -1 when the filesize parameter was absent.
                if (uploadParams.Finish)
                {
                    UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize, uploadParams.FileSize, finalStatus);
                    // uploadResult is null when UploadFiles threw, and the null-conditional chain
                    // then skips cleanup.
                    if (uploadResult?.Job?.TempDir != null)
                    {
                        // The job's temp directory is deleted under the impersonated identity, and
                        // the configured temp directory for the upload id is deleted without
                        // impersonation.
                        _authService.RunImpersonated(() => MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.OnPremise.DeleteDirectory(uploadResult.Job.TempDir));
                        MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.OnPremise.DeleteDirectory(MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.ConfigurationWrapper.GetTempDir(uploadResult.Job.UploadId));
                    }
                }
            }
        }

        /// <summary>
        /// Maps the service status to the client reply. ChunkReceived and Failed always end the
        /// response, and Finish publishes events. The returned string carries the finish summary
        /// back to Page_Load.
        /// </summary>
        private string WriteResponse(StreamingUploadResult uploadResult, string uploadId, string finalStatus)
        {
            if (uploadResult.Status == StreamingUploadStatus.ChunkReceived)
            {
                // The fmt parameter chooses the structured ApiHelper success reply; without it the
                // client gets the bare text "true".
                if (!string.IsNullOrEmpty(Request["fmt"]))
                {
                    ApiHelper.WriteSuccess("OK");
                }
                else
                {
                    Response.Write("true");
                }
                Response.End();
            }
            else if (uploadResult.Status == StreamingUploadStatus.Finish)
            {
                // When the StreamingUpload.UnZip flag is set, the summary counts files, for
                // example 3 gives "(3 files)" and 1 gives "(1 file)"; otherwise it is "(success)".
                finalStatus = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels.StreamingUpload.UnZip
                    ? string.Format("({0} file{1})", uploadResult.FileCount, uploadResult.FileCount == 1 ? "" : "s")
                    : "(success)";
                PublishUploadFinished(uploadResult.ItemsUploaded, uploadResult.FileCount);
            }
            else if (uploadResult.Status == StreamingUploadStatus.Failed)
            {
                // An error code with no case here writes no body before Response.End, so the
                // client receives an empty reply.
                switch (uploadResult.Exception.ErrorCode)
                {
                    case StreamingUploadErrorCode.FileNameMissing:
                        ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' FileName is not specified");
                        break;
                    case StreamingUploadErrorCode.FileHashMissing:
                        ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' Cannot call upload-streaming-2 with finish=1 without having specified the fileHash!");
                        break;
                    case StreamingUploadErrorCode.FileSizeMissing:
                        ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' Cannot call upload-streaming-2 with finish=1 without having specified the fileSize!");
                        break;
                    case StreamingUploadErrorCode.TargetPathMissing:
                        ApiHelper.WriteError("File uploaded with no target id");
                        break;
                    case StreamingUploadErrorCode.UnexpectedException:
                        ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' " + uploadResult.Exception.ErrorDetails);
                        break;
                    case StreamingUploadErrorCode.NullChunkReceived:
                        ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' StorageCenter Error - Null chunk received in upload-streaming-2.aspx.");
                        break;
                    case StreamingUploadErrorCode.ChunkHashMismatch:
                        ApiHelper.WriteError("Chunk hash mismatch.");
                        break;
                    case StreamingUploadErrorCode.NoFilesProcessed:
                        ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadId + "' No files processed successfully!");
                        break;
                    case StreamingUploadErrorCode.FileAlreadyExists:
                        // Uses a specific API error code so clients can tell an existing-file
                        // conflict apart from other failures.
                        ApiHelper.WriteError(ApiErrorCode.Create_AlreadyExists, "upload-streaming-2 :: FileData not saved, File already exists in target path");
                        break;
                    case StreamingUploadErrorCode.FileVersionNotAllowed:
                        // Version conflicts pass the service's own error details through
                        // unchanged.
                        ApiHelper.WriteError(ApiErrorCode.Edit_AlreadyExists, uploadResult.Exception.ErrorDetails);
                        break;
                }
                Response.End();
            }

            return finalStatus;
        }

        /// <summary>
        /// Builds the single reply item and runs event publishing as a page async task.
        /// </summary>
        private void PublishUploadFinished(List<ItemUpload> itemsUploaded, int fileCount)
        {
            var item = new CompoundResponse();
            // An empty list makes First throw InvalidOperationException, which is outside the
            // local try and is caught by Page_Load's general handler.
            var itemUploaded = itemsUploaded.First();
            // Item fields are filled only for a single-file upload; with several files the reply
            // carries an empty item.
            if (fileCount == 1)
            {
                item.Add("id", itemUploaded.FileID);
                item.Add("filename", itemUploaded.Filename);
                item.Add("displayname", itemUploaded.Filename);
                item.Add("size", itemUploaded.Size);
                item.Add("md5", itemUploaded.Hash);
            }

            try
            {
                // PublishEvent writes the success reply itself once every event has been
                // attempted.
                var t = new PageAsyncTask(() => PublishEvent(itemsUploaded, item));
                // Register the asynchronous task.
                Page.RegisterAsyncTask(t);
                // Runs the registered task now instead of at the page's normal async point, so the
                // reply is written within this call.
                Page.ExecuteRegisteredAsyncTasks();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while Publishing");
            }
        }

        /// <summary>
        /// Builds the parameter object from the request.
        /// </summary>
        private StreamingUploadParams GetUploadParams()
        {
            // uploadid and parentid are read through Request's combined collections, while the
            // other values come only from the query string.
            var uploadParams = new StreamingUploadParams()
            {
                UploadId = Request["uploadid"] ?? string.Empty,
                ParentId = Request["parentid"] ?? string.Empty,
                Hash = Request.QueryString["hash"] ?? string.Empty,
                Tool = Request.QueryString["tool"] ?? "Java",
                Finish = Request.QueryString["finish"] != null && (Request.QueryString["finish"] == "1" || Request.QueryString["finish"] == "true"),
                FileHash = Request.QueryString["filehash"] ?? string.Empty,
                FileSize = Request.QueryString["filesize"] == null ? -1 : long.Parse(Request.QueryString["filesize"]),
                Overwrite = IsOverwrite()
            };
            // MD5 checking is skipped for the "widget" tool or a filehash of "none", in any case.
            // FileHash is then normalized, so "NONE" becomes "none".
            uploadParams.SkipMD5 = uploadParams.Tool.ToLower() == "widget" || uploadParams.FileHash.ToLower() == "none";
            if (uploadParams.SkipMD5)
            {
                uploadParams.FileHash = "none";
            }

            return uploadParams;
        }

        /// <summary>
        /// Returns true when the overwrite value, after trimming, is "true" in any case or "1". For
        /// example, " TRUE " gives true and "yes" gives false.
        /// </summary>
        private bool IsOverwrite()
        {
            var overwrite = Request.QueryString["overwrite"];
            if (!overwrite.IsNullOrEmpty())
            {
                overwrite = overwrite.Trim();
                if (overwrite.ToLower().Equals("true") || overwrite.Equals("1"))
                {
                    return true;
                }
            }
            return false;
        }

        private void ValidateAuth()
        {
            // Impersonation is a probe here: a null context means there is no usable identity, and
            // a valid context is undone at once.
            var context = Util.AuthLegacy.Impersonate();
            if (context == null)
            {
                _logger.LogError(InvalidAuth);
                ApiHelper.WriteError(ApiErrorCode.Auth_Required, InvalidAuth);
                Response.End();
                return;
            }
            Util.AuthLegacy.UnImpersonate(context);
        }
        
        /// <summary>
        /// Publishes one connector upload event per item, then writes the compound success reply
        /// and ends the response.
        /// </summary>
        public async Task PublishEvent(List<ItemUpload> itemsUploaded, CompoundResponse item)
        {
            foreach (var itemUploaded in itemsUploaded)
            {
                // A failure for one item is logged as a warning and does not stop events for the
                // rest or the final reply.
                try
                {
                    var path = FileUtility.GetDecryptedFolderPathById(itemUploaded.FileID);
                    var sfItem = FileUtility.Get(path);
                    // The client and user are fetched again on each pass of the loop.
                    var (meldaRixClient, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();

                    var sfApiClientItem = _ns.ToOData(sfItem, Request.Url);
                    string url = sfApiClientItem.url.ToString();
                    // The serialized item URL is built from this page's request URL, so the page
                    // name is swapped for "v3" to point the event at the API path.
                    url = url.Replace("upload-streaming-2.aspx", "v3");
                    sfApiClientItem.url = new Uri(url);
                    IMapper mapper = SFClientModelMapper.GetMapper();
                    // "CIFS" is passed as a fixed label with each event.
                    await _eventHandler.PublishConnectorUploadEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(sfApiClientItem),
                        itemUploaded.Size, itemUploaded.Hash, "CIFS", user);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to publish event.");
                }
            }

            ApiHelper.WriteSuccessCompoundArray("item", new[] { item });
            Response.End();
        }

        private void ValidateIsPost(string uploadID)
        {
            // Any method other than POST ends the request with an error naming the method.
            if (Page.Request.HttpMethod != "POST")
            {
                ApiHelper.WriteError("upload-streaming-2.aspx: ID='" + uploadID + "' Invalid request method - " + Request.HttpMethod + ".");
                Response.End();
            }
        }

        private void ValidateParameters(string uploadId, string parentId)
        {
            // Fails when uploadId is empty, parentId is null or empty, or the validator rejects
            // the uploadId's format.
            if (uploadId == "" || parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(uploadId))
            {
                var error = "upload-streaming-2.aspx: ID='" + uploadId + "' Missing or invalid parameters.";
                _logger.LogError(error);
                ApiHelper.WriteError(error);
                Response.End();
            }
        }

        /// <summary>
        /// Recursively copies a directory tree and overwrites files that already exist in the
        /// target.
        /// </summary>
        public static void CopyAll(System.IO.DirectoryInfo source, System.IO.DirectoryInfo target)
        {
            // Paths that differ only in letter case count as the same directory, so nothing is
            // copied onto itself.
            if (source.FullName.ToLower() == target.FullName.ToLower())
            {
                return;
            }
            // Check if the target directory exists, if not, create it.
            if (System.IO.Directory.Exists(target.FullName) == false)
            {
                System.IO.Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it's new directory.
            foreach (System.IO.FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(System.IO.Path.Combine(target.ToString(), fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (System.IO.DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory returns the subdirectory, which becomes the target of the
                // recursive call.
                System.IO.DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }
        
        private void SendErrorMessage(string userError, string detailedError)
        {
            // The "ERROR: " prefix marks the plain-text reply as a failure.
            Response.Write("ERROR: " + userError);
            Response.End();
        }
    }
}

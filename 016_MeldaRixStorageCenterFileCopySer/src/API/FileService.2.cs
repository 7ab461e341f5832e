/*
 * Fetches file records and file content from the REST API. GetById asks the "file.getex" operation
 * for a file record. GetContentStream first asks "file.download" for a URL, then opens a separate
 * web request on that URL and returns its response stream. Both use
 * RestApiV1Client.GetSDKResponse, so the same SFContext authenticates or signs each API call.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Models;
using System;
using System.Collections.Generic;
using System.Net;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API
{
    public class FileService
    {
        private readonly ILogger<FileService> _logger;

        public FileService(ILogger<FileService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reports failure through errorCode and errorMsg instead of throwing. Each stage that
        /// throws or yields nothing sets its own code from 51 to 54 and returns null. On success
        /// errorCode stays SUCCESS and the open response stream is handed to the caller to read and
        /// close.
        /// </summary>
        public System.IO.Stream GetContentStream(SFContext context, MeldaRixApiV1File file, out int errorCode, out string errorMsg)
        {
            Dictionary<string, string> param = new Dictionary<string, string> { { "id", file.Id } };

            string downloadURL = null;
            errorCode = StatusCode.SUCCESS;
            errorMsg = string.Empty;

            try
            {
                downloadURL = RestApiV1Client.GetSDKResponse<string>(context, "file", "download", param);
            }
            catch (Exception e)
            {
                errorCode = StatusCode.ERROR_getFile_DownloadLink_Exception;
                // Only the exception type name goes into this message, while the content stage
                // below puts the whole exception text and the URL in its message.
                errorMsg = $"File.GetContentStream: Caught {e.GetType().Name} while trying to get download link for item {file.Id}.";
                return null;
            }
            if (downloadURL == null)
            {
                errorCode = StatusCode.ERROR_getFile_DownloadLink_Failure;
                errorMsg = "File.GetContentStream: Failed to get download link for item " + file.Id + ".";
                return null;
            }

            System.IO.Stream contentStream = null;

            try
            {
                WebRequest request = WebRequest.Create(downloadURL);
                // The download goes through the same on-premise proxy as the API calls, so content
                // is fetched over the same network path as the link.
                if (Libraries.StorageCenter.OnPremise.IsProxyConfigured())
                {
                    request.Proxy = Libraries.StorageCenter.OnPremise.GetProxyObject();
                }

                contentStream = request.GetResponse().GetResponseStream();
            }
            catch (Exception e)
            {
                errorCode = StatusCode.ERROR_getFile_ContentStream_Exception;
                errorMsg = $"File.GetContentStream: Caught {e} while trying to get ContentStream for item {file.Id}. URL: {downloadURL}";
                return null;
            }
            if (contentStream == null)
            {
                errorCode = StatusCode.ERROR_getFile_ContentStream_Failure;
                errorMsg = "File.GetContentStream: Failed to get ContentStream for item " + file.Id + ". URL: " + downloadURL;
                return null;
            }

            return contentStream;

        }

        /// <summary>
        /// Unlike GetContentStream, nothing is caught here: web, JSON and SDKException errors reach
        /// the caller. The includeDeleted flag is only sent when true.
        /// </summary>
        public MeldaRixApiV1File GetById(SFContext context, string id, bool includeDeleted)
        {
            Dictionary<string, string> param = new Dictionary<string, string> { { "id", id } };
            if (includeDeleted)
            {
                param.Add("includeDeleted", "true");
            }
            MeldaRixApiV1File file = RestApiV1Client.GetSDKResponse<MeldaRixApiV1File>(context, "file", "getex", param);
            return file;
        }
    }
}

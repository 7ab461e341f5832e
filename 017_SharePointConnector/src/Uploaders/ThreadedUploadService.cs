/*
 * Receives a file in chunks and then stores it in SharePoint. Every chunk request and the finish
 * request name the same upload id and file name, and TempFile turns these into one local file
 * under a per-upload folder. HandleUploadData writes each chunk into that file. HandleUploadFinish
 * reads the file whole, checks its MD5, saves it under the parent decoded from parentid, deletes
 * the temp file and returns the new item. All chunks must therefore arrive before the finish
 * request. After the save an upload event is published, and a failure there is only logged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using MeldaRix.Api.Common;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using SharePointConnector.Mappers;
using SharePointConnector.Util;
using SPFile = Microsoft.SharePoint.Client.File;

namespace SharePointConnector.Uploaders
{
    /// <summary>
    /// Threaded (chunked) upload into SharePoint. Each chunk request (?parentid, uploadid, filename, index, byteOffset,
    /// hash) writes its bytes at their offset into the upload's temp file; the finish request (?parentid, uploadid,
    /// filename, filehash, overwrite) checks the whole file's MD5 and saves it into the parent folder.
    /// </summary>
    public class ThreadedUploadService
    {
        private static readonly ILogger<ThreadedUploadService> _logger = new SzcLogger<ThreadedUploadService>();
        private readonly IInputParameterValidator _validator = new InputParameterValidator();
        /// <summary>
        /// The shared serializer instance, used after the save to turn the stored file into an API
        /// item for the upload event.
        /// </summary>
        protected SharePointSerializer ss = SharePointSerializer.GetInstance();
        protected ConnectorEventHandler eventHandler = new ConnectorEventHandler();

        /// <summary>
        /// TempFile validates the query and creates the upload folder, then the whole body is read
        /// into memory, checked against an optional chunk hash and written at byteOffset. Problems
        /// surface as ODataException.
        /// </summary>
        public HttpResponseMessage HandleUploadData(HttpRequestMessage request)
        {
            var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
            string tempFile = TempFile(query);
            byte[] data = request.Content.ReadAsByteArrayAsync().Result;

            string hash = query.Get("hash");
            // The chunk hash is optional. When it is given, it is compared case-insensitively with
            // the lower-case hex MD5 of the body, so upper-case hex from a client still matches.
            if (!string.IsNullOrEmpty(hash) && !string.Equals(Md5(data), hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Chunk hash mismatch.");
            }
            // A missing or unparsable byteOffset becomes -1, which means append at the current
            // end. For example, byteOffset=4096 writes at 4096 and byteOffset=abc appends. A
            // parsed value below -1 is rejected next.
            long offset = long.TryParse(query.Get("byteOffset"), out var parsed) ? parsed : -1;
            if (offset < -1)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Invalid byte offset.");
            }

            // Interning makes every request for the same temp path lock the same string instance,
            // so chunks of one upload never write the file at the same time within this process.
            lock (string.Intern(tempFile))
            {
                // OpenOrCreate lets whichever chunk arrives first create the file, whatever its
                // index.
                using (var file = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Seeking past the current end leaves a gap that the earlier chunks fill when
                    // they are written. With 1000-byte chunks, a chunk at offset 2000 arriving
                    // first makes a 3000-byte file.
                    file.Seek(offset < 0 ? file.Length : offset, SeekOrigin.Begin);
                    file.Write(data, 0, data.Length);
                }
            }
            return GetResponseMessage(ApiHelper.ConvertSuccess(OutputFormat.Json, "OK"));
        }

        /// <summary>
        /// Reads the temp file as it stands, so a missing chunk shows only as a hash mismatch when
        /// filehash is given, or else as a short or gapped file.
        /// </summary>
        public async Task<HttpResponseMessage> HandleUploadFinish(HttpRequestMessage request)
        {
            var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
            string tempFile = TempFile(query);
            // No temp file means no chunk was written for this upload id and file name, or an
            // earlier finish already deleted it.
            if (!System.IO.File.Exists(tempFile))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Unrecognized Upload ID.");
            }
            string fileName = query.Get("filename");
            byte[] content = System.IO.File.ReadAllBytes(tempFile);
            string fileHash = Md5(content);
            string expected = query.Get("filehash");
            if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, fileHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "File hash mismatch.");
            }
            // Only "true" (any case) or "1" turns on overwrite. Anything else, including a missing
            // value, saves without it.
            string overwrite = query.Get("overwrite")?.Trim();

            SharePointUtility.GetDecryptedPathById(query.Get("parentid"), out var url, out var relativeUrl, out var type);
            var parent = SharePointUtility.Get(url, relativeUrl, type);
            // The parent must load as a folder or a web, since a file cannot hold the upload.
            if (parent == null || !(SharePointUtility.isFolder(parent) || SharePointUtility.isWeb(parent)))
            {
                throw new ODataException(HttpStatusCode.NotFound, "The parent folder could not be found.");
            }
            string parentPath = parent is Web web ? web.ServerRelativeUrl : ((Microsoft.SharePoint.Client.Folder)parent).ServerRelativeUrl;
            // For example, parent /Docs/ and file a.txt give /Docs/a.txt.
            string targetPath = parentPath.TrimEnd('/') + "/" + fileName;

            var ctx = (ClientContext)parent.Context;
            // Without cached credentials the save runs inside Auth.Impersonate. With them,
            // impersonationContext stays null and is still passed to UnImpersonate in finally.
            var impersonationContext = ctx.Credentials == null ? Auth.Impersonate(null) : null;
            try
            {
                using (var stream = new MemoryStream(content))
                {
                    SPFile.SaveBinaryDirect(ctx, targetPath, stream, "true".Equals(overwrite, StringComparison.OrdinalIgnoreCase) || overwrite == "1");
                }
            }
            catch (ServerException ex)
            {
                // SharePoint error code 409 maps to HTTP Conflict. Any other server error becomes
                // 500 with SharePoint's message.
                throw new ODataException(ex.ServerErrorCode == 409 ? HttpStatusCode.Conflict : HttpStatusCode.InternalServerError, ex.Message);
            }
            finally
            {
                Auth.UnImpersonate(impersonationContext);
            }
            // The temp file is deleted only after a successful save. A failed save leaves it in
            // place, so a repeated finish finds it again.
            System.IO.File.Delete(tempFile);

            // The file is loaded again by its path, so the returned id and the event describe what
            // SharePoint stored.
            var saved = SharePointUtility.Get(url, targetPath, "file");
            string id = SharePointUtility.GetId(saved);
            var item = new CompoundResponse("displayname", fileName, "filename", fileName, "id", id, "hash", fileHash, "size", content.LongLength, "uploadid", query.Get("uploadid"));

            try
            {
                var sfClient = await ShareUtility.GetMeldaRixClientAsync();
                await eventHandler.PublishConnectorUploadEvent(sfClient, SFClientModelMapper.GetMapper().Map<MeldaRix.Api.Client.Models.Item>(ss.ToOData(saved)),
                    content.LongLength, fileHash, ShareUtility.ConnectorType);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish event.");
            }

            return GetResponseMessage(ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, "item", new[] { item }));
        }

        public static HttpResponseMessage GetResponseMessage(string message)
        {
            return new HttpResponseMessage
            {
                Content = new StringContent(message ?? string.Empty, Encoding.UTF8, "application/json")
            };
        }

        /// <summary>The upload's temp file: one per upload id and file name, under the temp folder.</summary>
        private string TempFile(System.Collections.Specialized.NameValueCollection query)
        {
            string uploadId = query.Get("uploadid");
            string fileName = query.Get("filename");
            if (string.IsNullOrEmpty(uploadId) || !_validator.IsUploadIdValid(uploadId) || string.IsNullOrEmpty(query.Get("parentid"))
                || string.IsNullOrEmpty(fileName) || !SharePointUtility.IsValidSPFileOrFoldername(fileName))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "ThreadedUploadService: ID='" + uploadId + "' Missing or invalid parameters.");
            }
            // CreateDirectory returns the folder when it already exists, so every request of one
            // upload id resolves to the same place. For example, uploadid u1 and filename a.txt
            // give TempDir/sp-upload-u1/a.txt.
            var folder = Directory.CreateDirectory(Path.Combine(Configuration.TempDir, "sp-upload-" + uploadId));
            return Path.Combine(folder.FullName, fileName);
        }

        /// <summary>
        /// Lower-case hex without dashes, 32 characters: the form both hash checks compare against.
        /// </summary>
        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}

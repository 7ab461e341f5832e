using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Services
{
    /// <summary>
    /// The forms the System.Web WOPI site (021) calls: the same file operations, with the WOPI
    /// headers and status written onto the site's response message.
    /// </summary>
    public partial class FileService
    {
        /// <summary>
        /// Unlocks as <see cref="UnlockFile(string, BaseFileInfo, WopiLockInfo, DateTime, string, string)"/>;
        /// on success the file's item version goes into X-WOPI-ItemVersion of <paramref name="response"/>.
        /// </summary>
        public async Task<WopiResponse> UnlockFile(string streamId, BaseFileInfo baseFileInfo, WopiLockInfo lockInfo, DateTime currentTime, HttpResponseMessage response, string meldaRixUrl, string logId)
        {
            var (wopiResponse, itemVersion) = await UnlockFile(streamId, baseFileInfo, lockInfo, currentTime, meldaRixUrl, logId).ConfigureAwait(false);
            if (wopiResponse.StatusCode == HttpStatusCode.OK)
            {
                response.Headers.Add("X-WOPI-ItemVersion", itemVersion);
            }
            return wopiResponse;
        }

        /// <summary>
        /// PutFile on a file with contents: 200 with X-WOPI-ItemVersion; a conflicting rename target is a 500;
        /// any other failure a 409 with the existing lock and the reason.
        /// </summary>
        public async Task<HttpResponseMessage> WriteContentsForExistingFile(Stream inputStream, string streamId, BaseFileInfo baseFileInfo, string officeLockId, HttpResponseMessage response, DateTime currentTime, string logId)
        {
            var result = await WriteContentsForExistingFile(inputStream, streamId, baseFileInfo, officeLockId, currentTime, logId).ConfigureAwait(false);
            if (result.success)
            {
                response.Headers.Add("X-WOPI-ItemVersion", result.hash);
                return WopiHttpResponse.ReturnSuccess(response);
            }

            if (result.isTargetRenameConflictFile)
            {
                return WopiHttpResponse.ReturnServerError(response);
            }

            response.Headers.Add("X-WOPI-Lock", result.existinglockId);
            response.Headers.Add("X-WOPI-LockFailureReason", result.errorMsg);
            return WopiHttpResponse.ReturnLockMismatch(response);
        }

        /// <summary>
        /// PutFile on an empty file: 200 with X-WOPI-ItemVersion, 409 with the existing lock and the reason,
        /// 404 when access is refused, 500 on any other exception.
        /// </summary>
        public async Task<HttpResponseMessage> WriteContentsForNewFile(Stream inputStream, string streamId, BaseFileInfo baseFileInfo, string officeLockId, HttpResponseMessage response, string logId)
        {
            try
            {
                var result = await WriteContentsForNewFile(inputStream, streamId, baseFileInfo, officeLockId, logId).ConfigureAwait(false);
                if (result.success)
                {
                    response.Headers.Add("X-WOPI-ItemVersion", result.hash);
                    return WopiHttpResponse.ReturnSuccess(response);
                }

                response.Headers.Add("X-WOPI-Lock", result.existingLockId);
                response.Headers.Add("X-WOPI-LockFailureReason", result.exceptionMessage);
                return WopiHttpResponse.ReturnLockMismatch(response);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error($"UnauthorizedAccessException thrown in WriteContentsForNewFile for streamId: {streamId}, logId: {logId}, Exception: {LogRedaction.DescribeException(ex)}");
                return WopiHttpResponse.ReturnFileUnknown(response);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception thrown in WriteContentsForNewFile for streamId: {streamId}, logId: {logId}, Exception: {LogRedaction.DescribeException(ex)}");
                return WopiHttpResponse.ReturnServerError(response);
            }
        }

        /// <summary>
        /// GetFile: the file's stream (null when it could not be had); its hash goes into X-WOPI-ItemVersion
        /// of <paramref name="response"/>.
        /// </summary>
        public async Task<Stream> GetFileFromSFAsync(string streamId, string logId, BaseFileInfo baseFileInfo, HttpResponseMessage response)
        {
            var (stream, fileHash) = await GetFileFromSFAsync(streamId, logId, baseFileInfo).ConfigureAwait(false);
            if (stream != null)
            {
                response.Headers.Add("X-WOPI-ItemVersion", fileHash);
            }
            return stream;
        }
    }
}

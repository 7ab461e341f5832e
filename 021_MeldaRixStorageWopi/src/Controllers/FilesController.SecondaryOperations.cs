/*
 * Dispatches the WOPI secondary operations (lock query, rename, save-as, share link, delete) by
 * the operation name in the request context. Each branch calls FileService or ApiHelper with the
 * stream id, the trimmed MeldaRix base URL and the user and zone from the shared baseFileInfo. It
 * then maps the returned WopiResponse status to a WOPI reply. HeaderValue supplies request headers
 * as empty strings when they are absent. LockMismatch and AddLockedByOtherInterface build the
 * shared 409 reply and its lock headers.
 */
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace MeldaRix.Storage.Wopi.Controllers
{
    /// <summary>
    /// The secondary operations (those in SecondaryOperations): they are handled before the
    /// X-WOPI-Lock check, so the lock id may be null here.
    /// </summary>
    public partial class FilesController
    {
        private async Task<HttpResponseMessage> PerformSecondaryOperation(IOperationContext context)
        {
            var id = context.ItemId;
            var response = Request.CreateResponse();
            WopiResponse wopiResponse;
            // The context's lock id is copied into the shared lockInfo first, because RENAME_FILE
            // and PUT_RELATIVE read it from there rather than from the context.
            lockInfo.OfficeLockId = context.OfficeLockId;
            MetricsUtils.LogDataForMetrics(context);
            var meldaRixBaseUri = baseFileInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' });

            switch (context.Operation)
            {
                case "GET_LOCK":
                    wopiResponse = await FileService.GetExistingLockInfo(id, currentTime, meldaRixBaseUri, baseFileInfo.UserId, baseFileInfo.ZoneId).ConfigureAwait(continueOnCapturedContext: false);
                    Log.Debug($"Returning data from GET_LOCK, streamId - {id}, officeLockId: {wopiResponse.ExistingLockId}, HttpStatusCode: {wopiResponse.StatusCode}");
                    // On a conflict the reply carries only the failure reason and, if it is set,
                    // the other-interface header; unlike LockMismatch, it adds no X-WOPI-Lock
                    // header.
                    if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        response.Headers.Add("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                        AddLockedByOtherInterface(response, wopiResponse);
                        return WopiHttpResponse.ReturnLockMismatch(response);
                    }
                    // Every non-conflict status, not just OK, ends here as a success that carries
                    // the existing lock id.
                    response.Headers.Add("X-WOPI-Lock", wopiResponse.ExistingLockId);
                    return WopiHttpResponse.ReturnSuccess(response);

                case "RENAME_FILE":
                    // HeaderValue gives an empty string, never null, when the header is missing,
                    // so a missing name reaches RenameFile as empty.
                    var requestedName = HeaderValue("X-WOPI-RequestedName");
                    Log.Info($"StreamID: {id}, requestedName: {requestedName}, logId: {logId}");
                    wopiResponse = await FileService.RenameFile(id, lockInfo.OfficeLockId, meldaRixBaseUri, baseFileInfo.UserId, baseFileInfo.ZoneId, baseFileInfo.FileName, requestedName, currentTime, logId, baseFileInfo.MeldaRixCorrelationId).ConfigureAwait(continueOnCapturedContext: false);
                    // Statuses are checked in a fixed order; any status other than the four
                    // handled here falls through to a 200 reply.
                    if (wopiResponse.StatusCode == HttpStatusCode.BadRequest)
                    {
                        response.Headers.Add("X-WOPI-InvalidFileNameError", wopiResponse.ExceptionMessage);
                        return WopiHttpResponse.ReturnBadRequest(response, "Specified name is illegal");
                    }
                    if (wopiResponse.StatusCode == HttpStatusCode.NotFound)
                        return WopiHttpResponse.ReturnFileUnknown(response);
                    if (wopiResponse.StatusCode == HttpStatusCode.InternalServerError)
                        return WopiHttpResponse.ReturnServerError(response);
                    if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
                        return LockMismatch(response, wopiResponse);
                    // The body is an object with a single Name property holding RequestedName as
                    // the service returned it, not the header value.
                    return Request.CreateResponse(HttpStatusCode.OK, new { Name = wopiResponse.RequestedName });

                case "PUT_RELATIVE":
                    // The raw request stream is passed on unread, as the body argument of
                    // CreateChildFile.
                    var body = HttpContext.Current.Request.InputStream;
                    // The lock is checked before the target headers are read, so a lock conflict
                    // takes precedence over a malformed target request.
                    wopiResponse = await FileService.ValidateFileLock(id, meldaRixBaseUri, baseFileInfo.UserId, baseFileInfo.ZoneId, currentTime, lockInfo.OfficeLockId, baseFileInfo.MeldaRixCorrelationId).ConfigureAwait(continueOnCapturedContext: false);
                    if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
                        return LockMismatch(response, wopiResponse);

                    var suggestedTarget = HeaderValue("X-WOPI-SuggestedTarget");
                    var relativeTarget = HeaderValue("X-WOPI-RelativeTarget");
                    var overwriteRelativeTargetValue = HeaderValue("X-WOPI-OverwriteRelativeTarget");
                    // A missing or empty header means false; bool.Parse accepts "true" or "false"
                    // in any case and throws FormatException on any other text.
                    var overwriteRelativeTarget = !string.IsNullOrEmpty(overwriteRelativeTargetValue) && bool.Parse(overwriteRelativeTargetValue);
                    // Exactly one of the two target headers must be present.
                    if (string.IsNullOrEmpty(suggestedTarget) == string.IsNullOrEmpty(relativeTarget))
                    {
                        Log.Error($"Exactly one of X-WOPI-SuggestedTarget and X-WOPI-RelativeTarget must be present. Id: {id}, SuggestedTarget: {suggestedTarget}, RelativeTarget: {relativeTarget}");
                        return WopiHttpResponse.ReturnUnsupported(response);
                    }

                    // For example, SuggestedTarget ".docx" with no RelativeTarget gives isRelative
                    // false and passes ".docx", while RelativeTarget "a.docx" alone gives true and
                    // passes "a.docx".
                    var isRelative = string.IsNullOrWhiteSpace(suggestedTarget);
                    wopiResponse = await FileService.CreateChildFile(body, id, meldaRixBaseUri, isRelative ? relativeTarget : suggestedTarget, isRelative,
                        overwriteRelativeTarget, baseFileInfo.FileName, baseFileInfo.FolderId, baseFileInfo.UserId, baseFileInfo.MeldaRixSubDomain, baseFileInfo.ZoneId, _domainConfig.WopiServerUrl, logId).ConfigureAwait(continueOnCapturedContext: false);
                    if (wopiResponse.StatusCode == HttpStatusCode.BadRequest)
                        return WopiHttpResponse.ReturnBadRequest(response, null);
                    if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        // Unlike LockMismatch, this adds the lock header only when the service
                        // reported a holder, and it puts the service's message in the body.
                        if (!string.IsNullOrWhiteSpace(wopiResponse.ExistingLockId))
                            response.Headers.Add("X-WOPI-Lock", wopiResponse.ExistingLockId);
                        response.Content = new StringContent(wopiResponse.ExceptionMessage ?? string.Empty);
                        return WopiHttpResponse.ReturnLockMismatch(response);
                    }
                    // Only OK together with file details counts as success; OK without details, or
                    // any other status, becomes a 500.
                    if (wopiResponse.StatusCode == HttpStatusCode.OK && wopiResponse.FileDetails != null)
                        return Request.CreateResponse(HttpStatusCode.OK, wopiResponse.FileDetails);
                    Log.Error($"PUT_RELATIVE failed with {wopiResponse.StatusCode}. StreamId: {id}, logId: {logId}");
                    return WopiHttpResponse.ReturnServerError(response);

                case "GET_SHARE_URL":
                    // Only the read-only url type is supported.
                    if (!HeaderValue("X-WOPI-UrlType").Equals("readonly", StringComparison.OrdinalIgnoreCase))
                        return WopiHttpResponse.ReturnUnsupported(response);

                    var apiHelper = new ApiHelper(_domainConfig);
                    apiHelper.CorrelationId = baseFileInfo.MeldaRixCorrelationId;
                    wopiResponse = await apiHelper.GetShareUrlAsync(id, meldaRixBaseUri, baseFileInfo.UserId, baseFileInfo.ZoneId, logId).ConfigureAwait(continueOnCapturedContext: false);
                    // The null-conditional check lets a null response skip this branch, and the
                    // next test turns it into a 500.
                    if (wopiResponse?.StatusCode == HttpStatusCode.NotFound)
                        return WopiHttpResponse.ReturnFileUnknown(response);
                    // The share details object is the whole reply body, so a response without it
                    // counts as a failure even when its status is OK.
                    if (wopiResponse == null || wopiResponse.StatusCode == HttpStatusCode.InternalServerError || wopiResponse.StatusCode == HttpStatusCode.BadRequest || wopiResponse.ShareDetails == null)
                        return WopiHttpResponse.ReturnServerError(response);
                    return Request.CreateResponse(HttpStatusCode.OK, wopiResponse.ShareDetails);

                case "DELETE":
                    // DeleteFile gets no lock id from this request; a lock conflict comes back
                    // from the service as Conflict and is answered through LockMismatch.
                    wopiResponse = await FileService.DeleteFile(id, meldaRixBaseUri, baseFileInfo.UserId, baseFileInfo.ZoneId, currentTime).ConfigureAwait(continueOnCapturedContext: false);
                    if (wopiResponse.StatusCode == HttpStatusCode.NotFound)
                        return WopiHttpResponse.ReturnFileUnknown(response);
                    if (wopiResponse.StatusCode == HttpStatusCode.InternalServerError)
                        return WopiHttpResponse.ReturnServerError(response);
                    if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
                        return LockMismatch(response, wopiResponse);
                    return WopiHttpResponse.ReturnSuccess(response);

                // An operation that is routed here but not listed above is answered with 500, not
                // with an unsupported-operation reply.
                default:
                    Log.Error($"Operation - {context.Operation} doesn't match to any known value in PerformSecondaryOperation() for streamId: {id}, logId: {logId}");
                    return WopiHttpResponse.ReturnServerError(response);
            }
        }

        /// <summary>
        /// Returns the first value of the named request header, or an empty string when the header
        /// is absent or its first value is null.
        /// </summary>
        private string HeaderValue(string name)
        {
            return Request.Headers.TryGetValues(name, out IEnumerable<string> values) ? values.FirstOrDefault() ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Builds the 409 reply shared by rename, save-as and delete: the current holder's lock id,
        /// a fixed failure reason and, when it is known, the interface holding the lock.
        /// </summary>
        private static HttpResponseMessage LockMismatch(HttpResponseMessage response, WopiResponse wopiResponse)
        {
            response.Headers.Add("X-WOPI-Lock", wopiResponse.ExistingLockId);
            response.Headers.Add("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
            AddLockedByOtherInterface(response, wopiResponse);
            return WopiHttpResponse.ReturnLockMismatch(response);
        }

        private static void AddLockedByOtherInterface(HttpResponseMessage response, WopiResponse wopiResponse)
        {
            if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
                response.Headers.Add("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
        }
    }
}

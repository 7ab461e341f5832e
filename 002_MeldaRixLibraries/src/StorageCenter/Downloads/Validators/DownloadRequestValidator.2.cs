/*
 * Decides whether a download request may proceed. After checking that the required fields are
 * present, it can enforce a per-token attempt limit and then applies the IP binding from the IP
 * limiter. Only an IP mismatch produces a blocked-download record, which is posted to a remote log
 * endpoint. Any exception after the field checks is logged and becomes a refusal. Each
 * collaborator falls back to a concrete implementation when the constructor receives null.
 */
using System;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public class DownloadRequestValidator : IDownloadRequestValidator
    {
        private readonly IDownloadIpLimiter _downloadIpLimiter;
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IUtilsWrapper _utilsWrapper;
        private readonly IDownloadsCountTracker _downloadsCountTracker;

        public DownloadRequestValidator(IDownloadIpLimiter downloadIpLimiter = null,
            IMeldaRixAuthService meldaRixAuthService = null, IOnPremiseWrapper onPremiseWrapper = null,
            IUtilsWrapper utilsWrapper = null,
            IDownloadsCountTracker downloadsCountTracker = null)
        {
            _downloadIpLimiter = downloadIpLimiter ?? new DownloadIpLimiter();
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService();
            _onPremiseWrapper = onPremiseWrapper ?? new OnPremiseWrapper();
            _utilsWrapper = utilsWrapper ?? new UtilsWrapper();
            _downloadsCountTracker = downloadsCountTracker ?? new DownloadsCountTracker();
        }

        public bool CanDownload(DownloadRequest downloadRequest)
        {
            // This runs outside the try block, so a missing token, caller IP or authenticated XML
            // reaches the caller as ArgumentNullException instead of a false result.
            ValidateDownloadRequest(downloadRequest);
            bool isAuthorized = false;
            
            try
            {
                // When limits are switched off, no attempt is counted and only the IP check
                // applies.
                if (V6Config.Get<StorageCenterOptions>().DownloadLimits.IsEnabled)
                {
                    var maxAllowedDownloads = MaxAllowedDownloads(downloadRequest);
                    // The count check runs before the IP check, and the IP check is what first
                    // writes the token's record, so on a token's first request the tracker finds
                    // no record and returns 1. With a limit of 3, successive calls return 1, 2 and
                    // 3, then 4, which is refused here.
                    var attempts = _downloadsCountTracker.IncrementDownloadAttempts(
                        downloadRequest.DownloadToken,
                        maxAllowedDownloads);

                    if (attempts > maxAllowedDownloads)
                    {
                        LogManager.WriteLog(LogLevel.High,
                            LogMessageType.Error,
                            $"rejected download (too many attempts): dt={downloadRequest.DownloadToken} attempts={attempts} max={maxAllowedDownloads}");

                        return false;
                    }
                }
                isAuthorized = _downloadIpLimiter.CanDownload(downloadRequest.DownloadToken, downloadRequest.CallerIP);
                if (!isAuthorized)
                {
                    // Only IP mismatches are reported remotely, while attempts over the limit are
                    // only logged locally. If sending the report throws, the catch below keeps
                    // isAuthorized false.
                    SendDownloadBlockedLog(downloadRequest);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Information,
                    $"{nameof(CanDownload)} failed with {ex}");
            }
            // The result is false when the attempt limit is exceeded, when the IP differs, or when
            // anything inside the try threw.
            return isAuthorized;
        }

        private void ValidateDownloadRequest(DownloadRequest downloadRequest)
        {  
            string validationMessage = string.Empty;
            if (string.IsNullOrEmpty(downloadRequest.DownloadToken))
                throw new ArgumentNullException(validationMessage, nameof(downloadRequest.DownloadToken));

            if (string.IsNullOrEmpty(downloadRequest.CallerIP))
                throw new ArgumentNullException(validationMessage, nameof(downloadRequest.CallerIP));

            if (downloadRequest.AuthenticatedXml == null)
                throw new ArgumentNullException(validationMessage, nameof(downloadRequest.AuthenticatedXml));
        }

        private void SendDownloadBlockedLog(DownloadRequest downloadRequest)
        {
            AuthenticatedXml axml = downloadRequest.AuthenticatedXml;
            MeldaRixDownloadLog log = new MeldaRixDownloadLog();
            {
                log.BatchID = axml.GetBatchId();
                log.DownloadTokenID = downloadRequest.DownloadToken;

                log.IsSuccess = false;
                log.InternalLogMessage = "Download Blocked due to IP mismatch";
                
                log.IpAddress = downloadRequest.CallerIP;
                log.UserAgent = downloadRequest.UserAgent;
            };

            // The start and end timestamps are taken just before and just after CopyLogFromXml
            // runs on the authenticated XML.
            log.TimestampStart = log.ToTimestamp(DateTime.Now);
            log.CopyLogFromXml(axml);
            log.TimestampEnd = log.ToTimestamp(DateTime.Now);

            // A BaseUrl from the XML loses its trailing slashes and gains "/rest". Without one,
            // the auth service supplies the base. Either way, the blocked-log API path from
            // Configuration is appended after another trailing-slash trim.
            var downloadSpecificUrl = axml.GetBaseUrl();
            
            if (string.IsNullOrEmpty(downloadSpecificUrl))
                downloadSpecificUrl = _meldaRixAuthService.GetMeldaRixUrl();
            else
                downloadSpecificUrl = downloadSpecificUrl.TrimEnd('/') + "/rest";
            
            try
            {
                string api = downloadSpecificUrl.TrimEnd('/') + Configuration.DownloadBlockedLogAPI;
                string url = _utilsWrapper.GetAuthURL(api, downloadRequest.ServerParameters,
                    downloadRequest.ClientParameters, downloadRequest.FormKeys);
                
                _onPremiseWrapper.Send(url, log);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Information,
                    $"{nameof(SendDownloadBlockedLog)} Downloadblock failed due to {ex}");
                // The exception is rethrown, so CanDownload's catch logs it again and returns
                // false.
                throw;
            }
        }

        private int MaxAllowedDownloads(DownloadRequest request)
        {
            var maxDownloadAttempts = V6Config.Get<StorageCenterOptions>().DownloadLimits.MaxDownloadAttemptsPerToken;
            // Takes the smaller of the request's own limit and the configured one. With a
            // configured 5, a request limit of 2 gives 2, while a request limit of 7 or null gives
            // 5.
            return request.MaxDownloads is not null && request.MaxDownloads < maxDownloadAttempts
                ? request.MaxDownloads.Value
                : maxDownloadAttempts;
        }
    }
}

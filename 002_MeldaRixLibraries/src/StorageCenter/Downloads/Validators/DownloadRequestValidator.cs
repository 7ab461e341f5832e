/*
 * Decides whether a download request may proceed. CanDownload first rejects requests that lack a
 * token, a caller IP or authenticated XML. When download limits are enabled, it counts the attempt
 * against the lower of the configured and per-request maximum. It then checks the caller IP
 * against the IP bound to the token. An IP mismatch sends a blocked-download entry to the MeldaRix
 * log API. Null constructor arguments fall back to the concrete implementations.
 */
using System;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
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

        public DownloadRequestValidator(IDownloadIpLimiter downloadIpLimiter = null, IMeldaRixAuthService meldaRixAuthService = null, IOnPremiseWrapper onPremiseWrapper = null, IUtilsWrapper utilsWrapper = null, IDownloadsCountTracker downloadsCountTracker = null)
        {
            _downloadIpLimiter = downloadIpLimiter ?? new DownloadIpLimiter();
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService();
            _onPremiseWrapper = onPremiseWrapper ?? new OnPremiseWrapper();
            _utilsWrapper = utilsWrapper ?? new UtilsWrapper();
            _downloadsCountTracker = downloadsCountTracker ?? new DownloadsCountTracker();
        }

        public bool CanDownload(DownloadRequest downloadRequest)
        {
            // Runs outside the try, so a missing field throws ArgumentNullException to the caller
            // instead of making the method return false.
            ValidateDownloadRequest(downloadRequest);

            bool canDownload = false;
            try
            {
                var downloadLimitsOptions = V6Config.Get<StorageCenterOptions>().DownloadLimits;
                if (downloadLimitsOptions.IsEnabled)
                {
                    int maxDownloads = MaxAllowedDownloads(downloadRequest);
                    // IncrementDownloadAttempts returns 1 while the token has no entry, and the IP
                    // check below then stores the entry with TotalAttempts 1. Each later request
                    // reads that count, increments it and saves it. With a maximum of 3, requests
                    // two and three give 2 and 3; the fourth gives 4 and is rejected before the IP
                    // check, and counts above the maximum are not saved.
                    if (_downloadsCountTracker.IncrementDownloadAttempts(downloadRequest.DownloadToken, maxDownloads) > maxDownloads)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "rejected download (too many attempts): dt={downloadRequest.DownloadToken} attempts={attempts} max={max}");
                        return false;
                    }
                }

                // The attempt counted above stays counted even when this check fails.
                canDownload = _downloadIpLimiter.CanDownload(downloadRequest.DownloadToken, downloadRequest.CallerIP);
                if (canDownload == false)
                {
                    // If sending the log throws, the catch below logs it and the result stays
                    // false.
                    SendDownloadBlockedLog(downloadRequest);
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try, from configuration, the tracker or the log send,
                // is logged and makes the method return false.
                LogManager.WriteLog(LogLevel.High, LogMessageType.Information, $"{nameof(CanDownload)} failed with {ex}");
            }
            return canDownload;
        }

        private void ValidateDownloadRequest(DownloadRequest downloadRequest)
        {
            string paramName = string.Empty;
            if (string.IsNullOrEmpty(downloadRequest.DownloadToken))
                throw new ArgumentNullException(paramName, nameof(downloadRequest.DownloadToken));

            if (string.IsNullOrEmpty(downloadRequest.CallerIP))
                throw new ArgumentNullException(paramName, nameof(downloadRequest.CallerIP));

            if (downloadRequest.AuthenticatedXml == null)
                throw new ArgumentNullException(paramName, nameof(downloadRequest.AuthenticatedXml));
        }

        private void SendDownloadBlockedLog(DownloadRequest downloadRequest)
        {
            var axml = downloadRequest.AuthenticatedXml;

            var downloadBlockedLog = new RemoteStorage.MeldaRixDownloadLog()
            {
                BatchID = axml.GetBatchId(),
                DownloadTokenID = downloadRequest.DownloadToken,
                IsSuccess = false,
                InternalLogMessage = @"Download Blocked due to IP mismatch",
                IpAddress = downloadRequest.CallerIP,
                UserAgent = downloadRequest.UserAgent
            };

            // The start and end times bracket the copying of the XML's log fields into the entry.
            downloadBlockedLog.TimestampStart = downloadBlockedLog.ToTimestamp(DateTime.Now);
            downloadBlockedLog.CopyLogFromXml(axml);
            downloadBlockedLog.TimestampEnd = downloadBlockedLog.ToTimestamp(DateTime.Now);

            // A BaseUrl of B/ becomes B/rest. With no BaseUrl, the auth service URL is used as is.
            // In both cases a trailing slash is trimmed before the log API path is appended.
            var meldaRixLogApiUrl = axml.GetBaseUrl();
            if (string.IsNullOrEmpty(meldaRixLogApiUrl))
            {
                meldaRixLogApiUrl = _meldaRixAuthService.GetMeldaRixUrl();
            }
            else
            {
                meldaRixLogApiUrl = meldaRixLogApiUrl.TrimEnd('/') + "/rest";
            }

            try
            {
                var apiUrl = meldaRixLogApiUrl.TrimEnd('/') + Configuration.DownloadBlockedLogAPI;
                var url = _utilsWrapper.GetAuthURL(apiUrl, downloadRequest.ServerParameters, downloadRequest.ClientParameters, downloadRequest.FormKeys);
                _onPremiseWrapper.Send(url, downloadBlockedLog);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Information, $"{nameof(SendDownloadBlockedLog)} Downloadblock failed due to {ex}");
                // Rethrown so CanDownload's catch sees the failure; CanDownload still returns
                // false.
                throw;
            }
        }

        /// <summary>
        /// Returns the lower of the configured per-token maximum and the request's own
        /// MaxDownloads. For example, config 5 with request 2 gives 2, request 10 gives 5, and no
        /// request value gives 5. A request value of 0 makes even the first attempt, counted as 1,
        /// exceed the limit.
        /// </summary>
        private int MaxAllowedDownloads(DownloadRequest request)
        {
            int maxDownloads = V6Config.Get<StorageCenterOptions>().DownloadLimits
                .MaxDownloadAttemptsPerToken;

            if (request.MaxDownloads != null &&
                request.MaxDownloads.Value < maxDownloads)
                return request.MaxDownloads.Value;
            return maxDownloads;
        }
    }
}

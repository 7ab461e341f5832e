/*
 * Binds each download token to the first client IP seen for it and refuses later requests from any
 * other IP. The cache provider returns the IP already stored for the token, or stores the caller's
 * IP and returns it when none is recorded, so a token's first request always matches itself.
 */
using System;
using System.Linq;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Libraries.V6Compatibility;
using System.Linq.Expressions;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    /// <summary>
    /// Allows a download token to be used only from the IP address that first used it.
    /// </summary>
    public class DownloadIpLimiter : IDownloadIpLimiter
    {
        private readonly IDownloadTokenCacheProvider _downloadTokenCacheProvider;

        public DownloadIpLimiter(IDownloadTokenCacheProvider downloadTokenCacheProvider = null)
        {
            _downloadTokenCacheProvider = downloadTokenCacheProvider ?? new DownloadTokenCacheProvider();
        }

        public bool CanDownload(string downloadToken, string clientIp)
        {
            var allowedIp = _downloadTokenCacheProvider.GetOrSetDownloadValidityParams(downloadToken, clientIp);
            // An empty result means the provider could neither read nor record an IP for the
            // token, and the request is refused rather than let through.
            if (string.IsNullOrEmpty(allowedIp))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    "CanDownload AllowedIP cannot be null");

                return false;
            }
            // The comparison ignores case, so a stored address and a client address that differ
            // only in letter case still match.
            if (string.Equals(allowedIp, clientIp, StringComparison.OrdinalIgnoreCase) == false)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    $"{nameof(CanDownload)} Rejected download (IP mismatch): dt={downloadToken} allowedIp={allowedIp} ipAddress={clientIp}");
                return false;
            }

            return true;
        }
    }
}

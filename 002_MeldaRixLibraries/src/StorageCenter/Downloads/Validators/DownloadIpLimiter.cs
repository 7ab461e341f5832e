/*
 * Checks that a download token is used only from the IP address bound to it.
 * DownloadTokenCacheProvider returns the stored IP, or records the caller's IP when the token has
 * none, so a token's first request matches itself unless the lookup fails.
 */
using System;
using MeldaRix.Libraries.Common;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public class DownloadIpLimiter : IDownloadIpLimiter
    {
        private readonly IDownloadTokenCacheProvider _downloadTokenCacheProvider;

        public DownloadIpLimiter(IDownloadTokenCacheProvider downloadTokenCacheProvider = null)
        {
            _downloadTokenCacheProvider =
                downloadTokenCacheProvider ?? new DownloadTokenCacheProvider();
        }

        public bool CanDownload(string downloadToken, string clientIp)
        {
            string allowedIp = _downloadTokenCacheProvider.GetOrSetDownloadValidityParams(downloadToken, clientIp);

            // An empty result comes from a failed lookup in the store, and the request is refused.
            if (string.IsNullOrEmpty(allowedIp))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "CanDownload AllowedIP cannot be null");
                return false;
            }

            // The comparison ignores case, which matters only for textual forms such as IPv6 hex
            // digits.
            if (!allowedIp.Equals(clientIp, StringComparison.OrdinalIgnoreCase))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "CanDownload Rejected download (IP mismatch): dt=" + downloadToken + " allowedIp=" + allowedIp + " ipAddress=" + clientIp);
                return false;
            }
            return true;
        }
    }
}

/*
 * Keeps a JSON record per download token, holding the allowed IP and attempt count, in a local
 * disk cache under Configuration.PermaTokensDir. The first caller of a token fixes its allowed IP.
 * DownloadsCountTracker reads and updates the same entries.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.Model;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public class DownloadTokenCacheProvider : IDownloadTokenCacheProvider
    {
        private readonly ILocalDiskCache _localDiskCache;

        public DownloadTokenCacheProvider(ILocalDiskCache localDiskCache = null)
        {
            _localDiskCache = localDiskCache ?? new LocalDiskCache(Configuration.PermaTokensDir);
        }

        /// <summary>
        /// Returns the stored IP, or stores and returns clientIP when the token has no entry. A
        /// failed lookup is logged and gives null, which DownloadIpLimiter rejects. A failed save
        /// still returns clientIP, because it was assigned before the save, so that request passes
        /// without an entry being written.
        /// </summary>
        public string GetOrSetDownloadValidityParams(string downloadToken, string clientIP)
        {
            string allowedIp = null;

            try
            {
                allowedIp = GetAllowedIp(downloadToken);
                if (string.IsNullOrEmpty(allowedIp))
                {
                    allowedIp = clientIP;
                    // TotalAttempts starts at 1 to count this first request, so the next request's
                    // increment gives 2.
                    string value = SafeJsonConverter.Serialize(new DownloadValidityParams() { AllowedIP = clientIP, TotalAttempts = 1 }, Formatting.None);
                    _localDiskCache.Save(downloadToken, value);
                }
            }
            catch (IOException ioException)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(GetOrSetDownloadValidityParams)} Unable to set downloader IP due to IOException {ioException}");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(GetOrSetDownloadValidityParams)} Unable to set downloader IP due to Exception {ex}");
            }
            return allowedIp;
        }

        /// <summary>
        /// Returns null when the token has no entry. Exceptions are logged and rethrown, and
        /// GetOrSetDownloadValidityParams catches them.
        /// </summary>
        private string GetAllowedIp(string downloadToken)
        {
            try
            {
                var cacheValue = _localDiskCache.Get(downloadToken);
                if (string.IsNullOrEmpty(cacheValue) == false)
                {
                    var ipDetails = SafeJsonConverter.Deserialize<DownloadValidityParams>(cacheValue);
                    return ipDetails.AllowedIP;
                }
            }
            catch (IOException ioException)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(GetAllowedIp)} failed due to IOException {ioException}");
                throw;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(GetAllowedIp)} failed due to Exception {ex}");
                throw;
            }
            return null;
        }
    }
}

/*
 * Keeps a small JSON record for each download token in a local disk cache under the permanent
 * tokens directory, keyed by the token. A lookup returns the IP already recorded for the token.
 * When no IP is recorded, it stores the caller's IP with an attempt count of 1 and returns that
 * IP. Read failures pass out of GetAllowedIp, are logged again and are swallowed by the public
 * method.
 */
using System;
using System.IO;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.RemoteStorage;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public class DownloadTokenCacheProvider : IDownloadTokenCacheProvider
    {
        private readonly ILocalDiskCache _localDiskCache;

        public DownloadTokenCacheProvider(ILocalDiskCache localDiskCache = null)
        {
            _localDiskCache = localDiskCache ??
                              new LocalDiskCache(Downloads.Configuration.PermaTokensDir);
        }

        public string GetOrSetDownloadValidityParams(string downloadToken, string clientIP)
        {
            string? allowedIp = null;
            try
            {
                // If this throws, allowedIp stays null and the caller receives null.
                allowedIp = GetAllowedIp(downloadToken);
                if (string.IsNullOrEmpty(allowedIp))
                {
                    // The IP is assigned before the save, so if the save throws the caller still
                    // receives the client IP even though nothing was stored.
                    allowedIp = clientIP;
                    // TotalAttempts starts at 1, so DownloadsCountTracker's next increment counts
                    // the following request as the second.
                    var validityParams = new DownloadValidityParams
                        { AllowedIP = clientIP, TotalAttempts = 1 };

                    var tokenJson = SafeJsonConverter.Serialize(validityParams);
                    _localDiskCache.Save(downloadToken, tokenJson);
                }
            }
            catch (IOException ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, 
                    $"{nameof(GetOrSetDownloadValidityParams)} Unable to set downloader IP due to IOException {ex}");
            }
            catch (Exception ex)
            {
               LogManager.WriteLog(LogLevel.High, LogMessageType.Error, 
                    $"{nameof(GetOrSetDownloadValidityParams)} Unable to set downloader IP due to Exception {ex}");
            }

            return allowedIp; 
        }

        private string? GetAllowedIp(string downloadToken)
        {
            try
            {
                var tokenJson = _localDiskCache.Get(downloadToken);
                if (!string.IsNullOrEmpty(tokenJson))
                {
                    var validityParams = SafeJsonConverter.Deserialize<DownloadValidityParams>(tokenJson);
                    return validityParams.AllowedIP;
                }
            }
            catch (IOException ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, 
                    $"{nameof(GetAllowedIp)} failed due to IOException {ex}");
                throw;
            } 
            catch (Exception ex)
            {  
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, 
                    $"{nameof(GetAllowedIp)} failed due to Exception {ex}");
                throw;
            }
             
            // A missing or empty cache entry yields null, which the public method treats as the
            // token's first use.
            return null;
        }
    }
}

/*
 * Counts download attempts per token in the same disk-cache record that holds the token's bound
 * IP. Each call reads the record, adds one to TotalAttempts and writes it back while the count
 * stays within the limit.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.Model;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public class DownloadsCountTracker : IDownloadsCountTracker
    {
        private readonly ILocalDiskCache _localDiskCache;

        public DownloadsCountTracker(ILocalDiskCache localDiskCache = null)
        {
            _localDiskCache = localDiskCache ??
                              new LocalDiskCache(MeldaRix.Libraries.StorageCenter.Downloads.Configuration.PermaTokensDir);
        }

        public int IncrementDownloadAttempts(string downloadToken, int maxAllowedDownloads)
        {
            // With no record yet, the result is 1 and nothing is written, because the IP limiter
            // creates the record afterwards.
            var attempt = 1;

            try
            {
                var tokenJson = _localDiskCache.Get(downloadToken);

                if (!string.IsNullOrEmpty(tokenJson))
                {
                    var token =  SafeJsonConverter.Deserialize<DownloadValidityParams>(tokenJson);
                    attempt = ++token.TotalAttempts;

                    // Counts above the limit are not saved, so the stored value stays at the limit
                    // and every later call returns the limit plus one, for example 4 for a limit
                    // of 3.
                    if (attempt <= maxAllowedDownloads)
                    {
                        var tokenValidityParamsJson = SafeJsonConverter.Serialize(token);
                        _localDiskCache.Save(downloadToken, tokenValidityParamsJson);
                    }
                }
                  
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    $"{nameof(DownloadsCountTracker)} failed due to Exception {ex}");
                throw;
            }

            return attempt;
        }
    }
}

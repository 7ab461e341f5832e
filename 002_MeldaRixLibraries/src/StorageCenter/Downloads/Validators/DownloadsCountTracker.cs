using System;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.Model;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    /// <summary>
    /// The attempt count lives in the same disk cache record as the pinned address, keyed by
    /// download token.
    /// </summary>
    public class DownloadsCountTracker : IDownloadsCountTracker
    {  
        private readonly ILocalDiskCache _localDiskCache;

        public DownloadsCountTracker(ILocalDiskCache localDiskCache = null)
        {
            _localDiskCache = localDiskCache ?? new LocalDiskCache(Configuration.PermaTokensDir);
        }

        /// <summary>
        ///  This method increments the total attempts counter using TotalAttempts tag of DownloadValidityParams, saves to the disk cache for the token and returns total attempts till now
        /// </summary>
        /// <param name="downloadToken">This is the encrypted Workspace File token used to track downloads </param>
        /// <param name="maxAllowedDownloads">Max number of downdload attempts allowed
        /// If this number is reached and if current request details doesnt match allowed parameters then we reject further attempts.
        /// This is to prevent malicious attempts</param>
        /// <returns> Returns total attempts till now. This could be greater than maxAllowedDownloads which leads to rejection of current attempt </returns>
        public int IncrementDownloadAttempts(string downloadToken, int maxAllowedDownloads)
        {
            // With no record yet the result is 1 and nothing is saved. The address check creates
            // the record afterwards.
            int totalAttempts = 1;

            try
            {
                var cacheValue = _localDiskCache.Get(downloadToken);
                if (string.IsNullOrEmpty(cacheValue) == false)
                {
                    var downloadValidityParams = SafeJsonConverter.Deserialize<DownloadValidityParams>(cacheValue);

                    totalAttempts = ++downloadValidityParams.TotalAttempts;
                    // Over the limit the count is not saved, so the stored value stops at the max
                    // and every later call returns max + 1.
                    if (totalAttempts <= maxAllowedDownloads)
                    {
                        string attemptDetails = SafeJsonConverter.Serialize(downloadValidityParams, Formatting.None);
                        _localDiskCache.Save(downloadToken, attemptDetails);
                    }
                }
            }
            catch(Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(DownloadsCountTracker)} failed due to Exception {ex}");
                // Rethrown; the validator turns it into a refused download.
                throw;
            }
            return totalAttempts;
        }
    }
}

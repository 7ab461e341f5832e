/*
 * Counts concurrent range-request connections per IP address and download token, so a client can
 * be refused more threads once it reaches a configured maximum. All state is one static list
 * guarded by one lock, shared by every caller. DeleteRangeRequestDownload undoes one registration:
 * it decrements the count, or drops the entry when the count is at one.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Models.Download;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.StorageCenter.BusinessLogic.Operations
{
  public class RangeRequestDownloadLimiter
  {
    /// <summary>
    /// LOGGER
    /// </summary>
    private static readonly ILogger<RangeRequestDownloadLimiter> _logger = new SzcLogger<RangeRequestDownloadLimiter>();

    private static readonly object SyncLock = new object();


    private static readonly List<IpDownloadToken> ActiveDownloads = new List<IpDownloadToken>();

    /// <summary>
    /// Check if you can continue downloading. Registers another download thread for the ip address and
    /// download token; you are blocked once the thread count reaches the maximum.
    /// </summary>
    public static bool CanContinueDownload(string ipAddress, string downloadToken)
    {
      lock (SyncLock)
      {
        IpDownloadToken ipDownloadToken = ActiveDownloads.FirstOrDefault(d => d.Ip == ipAddress && d.DownloadToken == downloadToken);
        if (ipDownloadToken == null)
        {
          ActiveDownloads.Add(new IpDownloadToken(ipAddress, downloadToken));
          return true;
        }
        // An existing entry is incremented even when the answer is false, so a refused request
        // still counts until it is deleted.
        ipDownloadToken.ThreadCount += 1;
        _logger.LogDebug($"RangeRequestDownloadLimiter : dt = {downloadToken}, thread count = {ipDownloadToken.ThreadCount}, max = {Configuration.MaxDownloadThreads}.");

        // With a maximum of 4, the call that raises the count to 4 is refused.
        return ipDownloadToken.ThreadCount < Configuration.MaxDownloadThreads;
      }
    }

    public static void DeleteRangeRequestDownload(string ipAddress, string downloadToken)
    {
      lock (SyncLock)
      {
        IpDownloadToken ipDownloadToken = ActiveDownloads.FirstOrDefault(d => d.Ip == ipAddress && d.DownloadToken == downloadToken);
        if (ipDownloadToken == null)
        {
          return;
        }
        // An entry at one is removed rather than decremented to zero.
        if (ipDownloadToken.ThreadCount == 1)
        {
          ActiveDownloads.Remove(ipDownloadToken);
          return;
        }
        ipDownloadToken.ThreadCount -= 1;
      }
    }
  }
}

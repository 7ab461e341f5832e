/*
 * Configuration with an enable flag and a per-token maximum of download attempts.
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class DownloadLimits
    {
        public bool IsEnabled { get; set; }

        public int MaxDownloadAttemptsPerToken { get; set; }
    }
}

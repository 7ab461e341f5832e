/*
 * Pairs an allowed IP address with a total attempt count.
 */
namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class DownloadValidityParams
    {
        public string AllowedIP { get; set; }
        public int TotalAttempts { get; set; }
    }
}

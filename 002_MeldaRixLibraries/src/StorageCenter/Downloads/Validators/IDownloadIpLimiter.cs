/*
 * Declares whether a client IP may download with a given token.
 */
namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public interface IDownloadIpLimiter
    {
        bool CanDownload(string downloadToken, string clientIp);
    }
}

/*
 * Declares get-or-set of validity data keyed by download token and client IP.
 */
namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public interface IDownloadTokenCacheProvider
    {
        string GetOrSetDownloadValidityParams(string downloadToken, string clientIP);
    }
}

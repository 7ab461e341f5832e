/*
 * Declares counting one more download attempt for a token against a maximum.
 */
namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public interface IDownloadsCountTracker
    {
        int IncrementDownloadAttempts(string downloadToken, int maxAllowedDownloads);
    }
}

/*
 * Declares a single yes-or-no check on a whole download request.
 */
using MeldaRix.Libraries.StorageCenter.Model;

namespace MeldaRix.Libraries.StorageCenter.Downloads.Validators
{
    public interface IDownloadRequestValidator
    {
        bool CanDownload(DownloadRequest downloadRequest);
    }
}

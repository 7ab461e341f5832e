/*
 * Contract for deciding whether a local file needs splitting and for splitting it into
 * temp-directory parts.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Utils;

public interface ISplitFileUtility
{
    bool FileNeedsSplitting(string localFilename);
    string[] SplitToTempDir(string localFilename, string finalFilename);
}

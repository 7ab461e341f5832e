/*
 * Splits files larger than 536870912 bytes (512 MiB), or any file SplitFile detects by its magic
 * constant, into pieces of at most that size. The pieces go in SplitTempDir, named from a pattern
 * plus the final file name, after the storage write check.
 */
using System.IO;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class SplitFileUtility : ISplitFileUtility
    {
        private const long MaxFileSize = 536870912;

        public bool FileNeedsSplitting(string localFilename)
        {
            return new FileInfo(localFilename).Length > MaxFileSize ||
                   SplitFile.HasMagicConstant(localFilename);
        }

        public string[] SplitToTempDir(string localFilename, string finalFilename)
        {
            Configuration.EnsureStorageLocationSafeForWrite();
            return SplitFile.Split(localFilename, (uint)MaxFileSize,
                Configuration.SplitTempDir + "ch_#_*_" + finalFilename);
        }
    }
}

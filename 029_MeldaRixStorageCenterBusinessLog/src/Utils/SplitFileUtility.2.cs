/*
 * Decides whether a local file needs splitting and splits it into chunks of 536870912 bytes inside
 * Configuration.SplitTempDir.
 */
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using System;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class SplitFileUtility : ISplitFileUtility
    {
        public bool FileNeedsSplitting(string localFilename)
        {
            var info = new System.IO.FileInfo(localFilename);
            // A file needs splitting when it is larger than that chunk size or when
            // SplitFile.HasMagicConstant is true for it.
            return info.Length > 536870912L || SplitFile.HasMagicConstant(localFilename);
        }

        public string[] SplitToTempDir(string localFilename, string finalFilename)
        {
            return SplitFile.Split(localFilename, 536870912U, Configuration.SplitTempDir + "ch_#_*_" + finalFilename);
        }
    }
}

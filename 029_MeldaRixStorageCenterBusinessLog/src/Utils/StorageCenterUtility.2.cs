/*
 * Resolves per-download temp folders, base-path remaps and storage providers, and manages two
 * marker files, kill.switch and space.flag, whose presence alone serves as the flag. The marker
 * files sit in the directory that Path.GetDirectoryName returns for CommonAppFolders.TempFolder,
 * and each file-system failure on them is swallowed.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using MeldaRix.StorageCenter.Common.Infrastructure;
using System;
using System.IO;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class StorageCenterUtility : IStorageCenterUtility
    {
        private readonly ILogger<StorageCenterUtility> _logger;
        public StorageCenterUtility() : this(new SzcLogger<StorageCenterUtility>())
        {
        }

        public StorageCenterUtility(ILogger<StorageCenterUtility> logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// Use persistent temp directory instead of Path.GetTempName()
        /// </summary>
        public string GetTempDir(string downloadToken)
        {
            // The separator depends on the platform; if Configuration.TempDir is empty after a
            // config failure, the result is a relative folder named by the token.
            if (MeldaRix.Libraries.Compatibility.IsUnix)
                return Configuration.TempDir + downloadToken + "/";

            return Configuration.TempDir + downloadToken + "\\";
        }

        public string RemapBasePath(string basePath)
        {
            // The lookup key is lowercased with trailing backslashes removed, so D:\Store\ looks
            // up remap-d:\store; an empty or missing entry keeps basePath unchanged.
            string config = Libraries.StorageCenter.Configuration.Get("remap-" + basePath.ToLower().TrimEnd('\\'), "");
            if (string.IsNullOrEmpty(config))
                return basePath;
            return config;
        }

        public IStorageCenterProvider GetNewStorageProvider(string basePath)
        {
            // Every supported base path maps to PrivateCloudStorageProvider, and any other path
            // throws ArgumentException.
            if (Libraries.StorageCenter.PathSelection.SFPathUtils.IsSupportedBasepath(basePath))
                return new PrivateCloudStorageProvider();
            else
                throw new System.ArgumentException("Unsupported storage provider base path");
        }

        public bool KillSwitchEnabled()
        {
            try
            {
                // Any exception, such as a failure while resolving the folder, counts as disabled.
                return System.IO.File.Exists(GetKillSwitchFileName());
            }
            catch
            {
                return false;
            }
        }

        public bool SpaceFlagEnabled()
        {
            try
            {
                return System.IO.File.Exists(GetSpaceFlagFileName());
            }
            catch
            {
                return false;
            }
        }

        public void SetSpaceFlag(bool enabled)
        {
            if (enabled)
            {
                try
                {
                    // Creates an empty file, truncating any existing one, and closes it at once,
                    // since only the file's existence matters.
                    new FileStream(GetSpaceFlagFileName(), FileMode.Create, FileAccess.ReadWrite).Close();
                }
                catch (Exception e)
                {
                    _logger.LogDebug(e, "Exception thrown.");
                }
            }
            else
            {
                try
                {
                    // File.Delete does not throw for a missing file, so clearing a flag that is
                    // not set does nothing.
                    System.IO.File.Delete(GetSpaceFlagFileName());
                }
                catch (Exception e)
                {
                    _logger.LogDebug(e, "Exception thrown.");
                }
            }
        }

        private string GetKillSwitchFileName()
        {
            return Path.Combine(Path.GetDirectoryName(CommonAppFolders.TempFolder), "kill.switch");
        }

        private string GetSpaceFlagFileName()
        {
            return Path.Combine(Path.GetDirectoryName(CommonAppFolders.TempFolder), "space.flag");
        }

    }
}

/*
 * Storage-center helpers: per-token temp download folders, base path remapping through library
 * configuration, provider creation, and two marker files beside the common temp folder. The kill
 * switch and the space flag are signalled only by whether kill.switch and space.flag exist, and
 * SetSpaceFlag creates or deletes space.flag.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class StorageCenterUtility : IStorageCenterUtility
    {
        private readonly ILogger<StorageCenterUtility> _logger;
        public StorageCenterUtility() : this(new SzcLogger<StorageCenterUtility>()){}
        public StorageCenterUtility(ILogger<StorageCenterUtility> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Appends the token and a platform separator to TempDir; if TempDir came back empty, the
        /// result is just the token plus a separator.
        /// </summary>
        public string GetTempDir(string downloadToken)
        {
            return Compatibility.IsUnix
                ? Configuration.TempDir + downloadToken + "/"
                : Configuration.TempDir + downloadToken + @"\";
        }

        public string RemapBasePath(string basePath)
        {
            // The key is "remap-" plus the lower-cased path without trailing backslashes, so
            // "D:\Store\" looks up "remap-d:\store"; an empty result keeps the original path.
            var remap = MeldaRix.Libraries.StorageCenter.Configuration.Get("remap-" + basePath.ToLower().TrimEnd('\\'), "");
            if (string.IsNullOrEmpty(remap))
            {
                return basePath;
            }

            return remap;
        }

        /// <summary>
        /// Each supported base path gets a new PrivateCloudStorageProvider; any other path throws
        /// ArgumentException.
        /// </summary>
        public IStorageCenterProvider GetNewStorageProvider(string basePath)
        {
            if (SFPathUtils.IsSupportedBasepath(basePath))
            {
                return new PrivateCloudStorageProvider();
            }
            throw new ArgumentException("Unsupported storage provider base path");
        }

        /// <summary>
        /// Any exception while building or checking the path counts as disabled instead of
        /// propagating.
        /// </summary>
        public bool KillSwitchEnabled() {
            try
            {
                return File.Exists(GetKillSwitchFileName());
            }
            catch
            {
                return false;
            }
        }

        public bool SpaceFlagEnabled() {
            try
            {
                return File.Exists(GetSpaceFlagFileName());
            }
            catch
            {
                return false;
            }
        }

        public void SetSpaceFlag(bool enabled)
        {
            if (enabled == true)
            {
                try
                {
                    // An empty file is enough because only its existence is read; failures here
                    // and in the delete branch are only logged at debug level.
                    new FileStream(GetSpaceFlagFileName(), FileMode.Create, FileAccess.ReadWrite).Close();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Exception thrown.");
                }
            }
            else
            {
                try
                {
                    File.Delete(GetSpaceFlagFileName());
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Exception thrown.");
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

/*
 * Contract for storage helpers: a provider per base path, a temp directory per download token,
 * base path remapping, and the kill switch and space flag checks.
 */
using MeldaRix.StorageCenter.BusinessLogic.Operations;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils;

public interface IStorageCenterUtility
{
    IStorageCenterProvider GetNewStorageProvider(string basePath);
    string GetTempDir(string downloadToken);
    bool KillSwitchEnabled();
    string RemapBasePath(string basePath);
    void SetSpaceFlag(bool enabled);
    bool SpaceFlagEnabled();
}

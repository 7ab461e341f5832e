/*
 * Checks whether a directory grants the given file system rights, returning a bool.
 */
using System.Security.AccessControl;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IPermissionHelper
    {
        bool CheckPermissionsOnDirectory(System.IO.DirectoryInfo dirInfo, FileSystemRights fileSystemRights);
    }
}

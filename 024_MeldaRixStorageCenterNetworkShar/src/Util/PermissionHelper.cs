/*
 * Decides whether the current Windows identity holds a set of rights on a directory by walking its
 * access rules.
 */
using MeldaRix.Libraries.Logging;
using Microsoft.Extensions.Logging;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public class PermissionHelper : IPermissionHelper
{
    private readonly ILogger<PermissionHelper> _logger = new SzcLogger<PermissionHelper>();

    /// <summary>
    /// Checks explicit and inherited rules in ACL order; the first rule that names a group or user
    /// of the current identity and covers every requested right decides the result. Allow gives
    /// true and Deny gives false, and asking for Read plus Write skips a rule granting only Read.
    /// No match, a null directory or any exception gives false.
    /// </summary>
    public bool CheckPermissionsOnDirectory(DirectoryInfo dirInfo, FileSystemRights fileSystemRights)
    {
        if (dirInfo == null)
        {
            _logger.LogWarning("DirectoryHasPermission - Null DirectoryInfo passed.");
            return false;
        }
        try
        {
            AuthorizationRuleCollection acl = dirInfo.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
            // WindowsIdentity.GetCurrent returns the thread's impersonated identity when there is
            // one, otherwise the process identity.
            WindowsPrincipal currentUser = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            foreach (FileSystemAccessRule rule in acl)
            {
                if (rule?.IdentityReference?.Translate(typeof(SecurityIdentifier)) is not SecurityIdentifier sid) { continue; }
                if (!currentUser.IsInRole(sid)) { continue; }
                if ((fileSystemRights & rule.FileSystemRights) != fileSystemRights) { continue; }

                var permissionGranted = rule.AccessControlType == AccessControlType.Allow;

                return permissionGranted;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"DirectoryHasPermission - Could not verify directory has {fileSystemRights} permission.");
        }

        return false;
    }
}

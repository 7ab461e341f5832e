/*
 * Logs a Windows account on from domain, user name and password; the result may be null.
 */
using System.Security.Principal;

namespace CICOHostLibrary.Common
{
    public interface IADAuthentication
    {
        WindowsIdentity? GetWindowsIdentity(string domain, string username, string password, ADAuthentication.LogonSessionType logonSessionType, ADAuthentication.LogonProvider logonProvider);
    }
}

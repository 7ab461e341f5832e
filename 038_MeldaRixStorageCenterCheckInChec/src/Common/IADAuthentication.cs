/*
 * Obtains a WindowsIdentity for a domain account from its password, with the logon type and
 * provider chosen by the caller.
 */
using Microsoft.Extensions.Logging;
using System.Security.Principal;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public interface IADAuthentication
    {
        WindowsIdentity GetWindowsIdentity(string domain, string username, string password, LogonSessionType logonSessionType,LogonProvider logonProvider);
    }
}

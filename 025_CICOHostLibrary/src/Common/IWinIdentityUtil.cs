/*
 * Gets and checks the service account's Windows identity; impersonation is returned as an
 * IDisposable.
 */
using System;
using System.Security.Principal;

namespace CICOHostLibrary.Common
{
    public interface IWinIdentityUtil
    {
        WindowsIdentity? GetServiceAccountIdentity();
        bool IsWindowsIdentityValid(WindowsIdentity windowsIdentity);
        IDisposable ImpersonateServiceAccount();
    }
}

/*
 * Keeps a Windows identity for the configured service account and lets callers run code while
 * impersonating it. The account's credentials are read once at construction. The identity is built
 * lazily through a cleartext network logon, cached, and built again whenever its token is no
 * longer usable.
 */
using CICOHostLibrary.Model;
using log4net;
using System;
using System.Security.Principal;

namespace CICOHostLibrary.Common
{
    public class WinIdentityUtil : IWinIdentityUtil
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WinIdentityUtil));
        private WindowsIdentity? _serviceAccountIdentity;
        private readonly CicoServiceAccount _serviceAccount;
        private readonly IADAuthentication adAuthentication;

        public WinIdentityUtil(ISzcConfiguration _szcConfiguration, IADAuthentication? _iAdAuthentication = null)
        {
            _serviceAccount = _szcConfiguration?.GetServiceAccount() ?? throw new ArgumentNullException("CicoServiceAccount passed is null");
            adAuthentication = _iAdAuthentication ?? new ADAuthentication();
        }

        public WindowsIdentity? GetServiceAccountIdentity()
        {
            if (IsWindowsIdentityValid(_serviceAccountIdentity))
            {
                return _serviceAccountIdentity;
            }
            _serviceAccountIdentity = adAuthentication.GetWindowsIdentity(_serviceAccount.Domain, _serviceAccount.UserName, _serviceAccount.Password,
                ADAuthentication.LogonSessionType.NetworkCleartext, ADAuthentication.LogonProvider.Default);

            // This also catches a null result, since GetWindowsIdentity returns null instead of
            // throwing when logon fails.
            if (!IsWindowsIdentityValid(_serviceAccountIdentity))
            {
                throw new ApplicationException("Invalid service account");
            }
            return _serviceAccountIdentity;
        }

        /// <summary>
        /// Validate whether the windows identity is logged in and has valid token
        /// </summary>
        public bool IsWindowsIdentityValid(WindowsIdentity windowsIdentity)
        {
            // A null AccessToken turns the negated nullable comparisons false, so an identity
            // without a token counts as invalid.
            if (windowsIdentity != null &&
                windowsIdentity.IsAuthenticated &&
                !windowsIdentity.AccessToken?.IsClosed == true &&
                !windowsIdentity.AccessToken?.IsInvalid == true)
            {
                return true;
            }
            return false;
        }

        private sealed class Disposable : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public IDisposable ImpersonateServiceAccount()
        {
            // When the process already runs as the service account, a no-op disposable is returned
            // so callers can dispose the result the same way in both cases.
            if (GetServiceAccountIdentity()!.Name.Equals(WindowsIdentity.GetCurrent().Name))
            {
                return new Disposable();
            }

            // Disposing the returned context reverts to the previous identity.
            return GetServiceAccountIdentity().Impersonate();
        }
    }
}

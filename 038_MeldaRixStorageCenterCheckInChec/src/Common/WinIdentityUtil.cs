/*
 * Builds a Windows identity for a configured service account. GetServiceAccount reads the domain
 * and user name from the options and turns the TempData4 setting into the password through
 * Unprotect; GetServiceAccountIdentity then asks the AD authentication service for a
 * network-cleartext logon and returns the identity only if IsWindowsIdentityValid accepts it.
 * Missing settings or an invalid identity end in ApplicationException, and errors while reading
 * the account are logged and rethrown.
 */
using System;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public class WinIdentityUtil : IWinIdentityUtil
    {
        private readonly IADAuthentication _adAuthentication;

        private readonly IEncryption _encryption;

        private readonly ILogger<WinIdentityUtil> _logger;

        public WinIdentityUtil(IADAuthentication adAuthentication, IEncryption encryption, ILogger<WinIdentityUtil> logger)
        {
            this._adAuthentication = adAuthentication ?? throw new ArgumentNullException(nameof(adAuthentication));
            this._encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public WindowsIdentity GetServiceAccountIdentity(CicoServiceOptions options)
        {
            var account = GetServiceAccount(options) ?? throw new ArgumentNullException("CicoServiceAccount passed is null");

            var windowsIdentity = _adAuthentication.GetWindowsIdentity(
                                    account.Domain,
                                    account.UserName,
                                    account.Password,
                                    LogonSessionType.NetworkCleartext,
                                    LogonProvider.Default);

            // The identity must be authenticated and its access token open and valid, otherwise
            // the caller gets an exception instead of an unusable identity.
            if (!IsWindowsIdentityValid(windowsIdentity))
            {
                throw new ApplicationException("Invalid service account");
            }

            return windowsIdentity;
        }

        private bool IsWindowsIdentityValid(WindowsIdentity windowsIdentity)
        {
            // The "is true" and "is false" patterns turn a null identity or null token into false
            // instead of a NullReferenceException.
            if (windowsIdentity?.IsAuthenticated is true && windowsIdentity.AccessToken?.IsClosed is false && windowsIdentity.AccessToken?.IsInvalid is false)
            {
                return true;
            }

            return false;
        }


        private CicoServiceAccount GetServiceAccount(CicoServiceOptions options)
        {
            // Logs the name of the process's current Windows identity, not the service account
            // being read.
            _logger.LogDebug("GetServiceAccount Enter - " + WindowsIdentity.GetCurrent()?.Name + " is getting options");
            try
            {
                var account = new CicoServiceAccount
                {
                    Domain = options.ServiceAccountDomain,
                    UserName = options.ServiceAccountUserName
                };

                var tempData4 = options.TempData4;

                // All three settings are required, and a missing one throws before Unprotect is
                // called.
                if (string.IsNullOrEmpty(account.Domain)
                    || string.IsNullOrEmpty(account.UserName)
                    || string.IsNullOrEmpty(tempData4))
                {
                    throw new ApplicationException("Could not fetch Service Account credentials from settings");
                }

                account.Password = _encryption.Unprotect(tempData4);

                _logger.LogDebug("GetServiceAccount Exit");
                return account;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetServiceAccount failed with Exception");
                // Rethrows after logging so callers receive the original exception with its stack
                // trace.
                throw;
            }
        }
    }
}

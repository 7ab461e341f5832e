/*
 * Keeps one process-wide configuration object that loads the service account credentials from the
 * registry and hands out the zone secret. GetInstance builds it lazily with double-checked locking
 * on a volatile field. The helpers passed on the first successful call are kept and later
 * arguments are ignored. The constructor loads the credentials at once, so missing values make
 * GetInstance throw and leave the instance unset for the next call to retry.
 */
using CICOHostLibrary.Model;
using CICOHostLibrary.SystemWrapper;
using log4net;
using MeldaRix.Libraries.StorageCenter;
using System;

namespace CICOHostLibrary.Common
{
    /// <summary>
    /// Get the registry values needed by SZC service/host
    /// </summary>
    public sealed class SzcConfiguration : ISzcConfiguration
    {
        private IRegistryHelper registryHelper;
        private IEncryption encryption;
        private static ILog log = log4net.LogManager.GetLogger(typeof(SzcConfiguration));
        private static volatile SzcConfiguration _szcConfiguration;
        /// <summary>
        /// Static, so the loaded credentials are shared and reused by every call to
        /// GetServiceAccount.
        /// </summary>
        private static CicoServiceAccount? cicoServiceAccount = null;
        private static object synchronize = new object();

        private SzcConfiguration(IRegistryHelper _registryHelper, IEncryption _encryption)
        {
            // A null argument falls back to the registry-backed helper or to the platform
            // encryption wrapper.
            registryHelper = _registryHelper ?? new RegistryHelper(new RegistryService());
            encryption = _encryption ?? new Encryption();
            cicoServiceAccount = GetServiceAccount();
        }

        public static ISzcConfiguration GetInstance(IRegistryHelper? _registryHelper = null, IEncryption? _encryption = null)
        {
            if (_szcConfiguration == null)
            {
                lock (synchronize)
                {
                    if (_szcConfiguration == null)
                    {
                        //building instance of the SzcConfiguration class, reads configuration etc  volatile for performance improvement
                        _szcConfiguration = new SzcConfiguration(_registryHelper, _encryption);
                        log.Info("Created instance of SZCConfiguration");
                    }
                }
            }
            return _szcConfiguration;
        }

        /// <summary>
        /// Reads the secret through the shared library on every call; this class keeps no copy.
        /// </summary>
        public string? GetZoneSecret()
        {
            return OnPremise.GetZoneSecretFromRegistry();
        }

        public CicoServiceAccount GetServiceAccount()
        {
            log.Debug("Enter");
            try
            {
                // Loads only once. Domain, UserName and the protected password must all be
                // non-empty before the password is unprotected.
                if (cicoServiceAccount == null)
                {
                    cicoServiceAccount = new CicoServiceAccount();
                    string subkey = Constants.CIFS_REGISTRY_SUBKEY;

                    cicoServiceAccount.Domain = registryHelper.GetRegistryValue(Constants.Domain_Value_Name, subkey: subkey);
                    cicoServiceAccount.UserName = registryHelper.GetRegistryValue(Constants.UserName_Value_Name, subkey: subkey);

                    string? encryptedPassword = registryHelper.GetRegistryValue(Constants.Password_Value_Name, subkey: subkey);
                    if (String.IsNullOrEmpty(cicoServiceAccount.Domain) || String.IsNullOrEmpty(cicoServiceAccount.UserName) || String.IsNullOrEmpty(encryptedPassword))
                    {
                        throw new ApplicationException("Could not fetch Service Account credentials from registry");
                    }
                    cicoServiceAccount.Password = encryption.Unprotect(encryptedPassword);
                }
                log.Debug("Exit");
                return cicoServiceAccount;
            }
            catch (Exception exp)
            {
                log.Error($"GetServiceAccount failed with Exception : {exp}");
                // Clearing the cache on failure makes the next call read the registry again rather
                // than return a half-filled account.
                cicoServiceAccount = null;
                throw exp;
            }
        }

    }
}

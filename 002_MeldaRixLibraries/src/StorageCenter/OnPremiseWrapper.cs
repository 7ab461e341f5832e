/*
 * Wraps the static OnPremise helpers and V6Config options in an instance type behind
 * IOnPremiseWrapper, and most members forward their call unchanged. Only two members add logic,
 * both for discovery. GetProxyObject can withhold the proxy when discovery trust is asked for but
 * not granted. LoadXmlDocForApproval refuses untrusted proxy egress, then validates the URL
 * against the approved addresses, and only then loads it. Options from V6Config are fetched again
 * on each call rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using MeldaRix.Libraries.ConfigService.Model;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter
{
    public class OnPremiseWrapper : IOnPremiseWrapper
    {
        public string Send(string url, MeldaRixDownloadLog logInfo)
        {
            return OnPremise.Send(url, logInfo);
        }

        public string GetPassPhrase()
        {
            return OnPremise.GetPassPhraseFromRegistry();
        }

        public string GetZoneSecret()
        {
            return OnPremise.GetZoneSecret();
        }

        public string EncryptKeyAES(string encryptionKey, string passPhrase, bool fromCache = true)
        {
            return OnPremise.EncryptKeyAES(encryptionKey, passPhrase, fromCache);
        }

        public string DecryptKeyAES(string encryptedKey, string passPhrase, bool fromCache = true)
        {
            return OnPremise.DecryptKeyAES(encryptedKey, passPhrase, fromCache);
        }

        public string ReadKeyFromFile(string keyname, string storageLocation, string fileName,
            bool throwException = false)
        {
            return OnPremise.ReadKeyFromFile(keyname, storageLocation, fileName, throwException);
        }

        public bool StoreKeyOnDisk(string keyName, string encryptedKey, string storageLocation, string fileName)
        {
            return OnPremise.StoreKeyOnDisk(keyName, encryptedKey, storageLocation, fileName);
        }

        /// <summary>
        /// Clears every entry of the static OnPremiseCache, so the effect is shared by all
        /// instances.
        /// </summary>
        public void ClearOnPremiseCache()
        {
            OnPremise.OnPremiseCache.ClearAll();
        }

        public string GetZoneName(string zoneId, bool fromCache = true)
        {
            return OnPremise.GetZoneName(zoneId, fromCache);
        }

        public bool IsCloudStorageEnabled()
        {
            return OnPremise.IsCloudStorageEnabled();
        }

        /// <summary>
        /// Always passes null as the argument to OnPremise.GetExternalAddress.
        /// </summary>
        public string GetExternalAddress()
        {
            return OnPremise.GetExternalAddress(null);
        }

        /// <summary>
        /// Returns the current static authID field, which MeldaRixZoneAuthService hands to
        /// CreateHttpClient.
        /// </summary>
        public string GetAuthID()
        {
            return OnPremise.authID;
        }

        /// <summary>
        /// This overload returns the bool result of OnPremise.GetAuthID for the given credentials,
        /// not an ID.
        /// </summary>
        public bool GetAuthID(string userName, string password)
        {
            return OnPremise.GetAuthID(userName, password);
        }

        /// <summary>
        /// Writes the static lastErrorMsg field, so every instance shares it and each call
        /// overwrites the previous message.
        /// </summary>
        public void SetLastErrorMessage(string lastErrorMessage)
        {
            OnPremise.lastErrorMsg = lastErrorMessage;
        }

        public List<Zone> GetZoneList(bool multiTenant)
        {
            return OnPremise.GetZoneList(multiTenant);
        }

        public StorageProviderType GetStorageProviderType()
        {
            return OnPremise.GetStorageProviderType();
        }

        public bool IsProxyConfigured()
        {
            return OnPremise.IsProxyConfigured();
        }

        /// <summary>
        /// With applyDiscoveryTrust, the configured proxy is returned only when the admin trusts its egress
        /// policy for discovery; otherwise discovery goes direct (null), so address validation applies.
        /// </summary>
        public IWebProxy GetProxyObject(bool fromCache = true, bool applyDiscoveryTrust = false)
        {
            // Example: applyDiscoveryTrust true with TrustDiscoveryProxyEgressPolicy false returns
            // null; with applyDiscoveryTrust false the option is not read and the configured proxy
            // is returned.
            if (applyDiscoveryTrust && !V6Config.Get<StorageCenterOptions>().TrustDiscoveryProxyEgressPolicy)
            {
                return null;
            }
            return OnPremise.GetProxyObject();
        }

        public bool IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType csType =
            ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer)
        {
            return OnPremise.IsStorageCenterConfigured(csType);
        }

        public bool CheckFilePermissions(bool checkIfStorageCenterConfigured = true)
        {
            return OnPremise.CheckFilePermissions(checkIfStorageCenterConfigured);
        }

        public bool IsMeldaRixReachable()
        {
            return (bool)OnPremise.IsMeldaRixReachable();
        }

        /// <summary>
        /// Makes the same call as GetPassPhrase.
        /// </summary>
        public string GetPassPhraseFromRegistry()
        {
            return OnPremise.GetPassPhraseFromRegistry();
        }

        public XmlDocument LoadXmlDoc(string xmlUrl)
        {
            return OnPremise.LoadXmlDoc(xmlUrl);
        }

        /// <summary>
        /// Loads discovery XML only from where the approval check allowed: a request that would leave
        /// through a proxy whose egress policy is not trusted is refused, and the host is checked again
        /// against the approved addresses just before the load.
        /// </summary>
        public XmlDocument LoadXmlDocForApproval(string xmlUrl, IPAddress[] approvedAddresses)
        {
            // Options are read once, so the trust flag and the trusted hosts come from the same
            // snapshot.
            var options = V6Config.Get<StorageCenterOptions>();
            // Falls back to the system default proxy when none is configured, so a machine-wide
            // proxy is also subject to the trust check.
            var proxy = OnPremise.GetProxyObject() ?? WebRequest.DefaultWebProxy;
            // DiscoveryUrlValidator.IsProxied decides whether a request for this URI would
            // actually go through that proxy.
            var viaProxy = DiscoveryUrlValidator.IsProxied(proxy, new Uri(xmlUrl));
            // Example: proxied with trust off throws, naming the host, before any DNS lookup takes
            // place.
            if (viaProxy && !options.TrustDiscoveryProxyEgressPolicy)
            {
                throw new DiscoveryProxyPolicyException("Discovery through a proxy whose egress policy is not trusted: " + new Uri(xmlUrl).Host);
            }
            // The proxy is passed only when the request is proxied, and the approved addresses are
            // converted to strings, with null staying null. Dns.GetHostAddresses is handed over as
            // the resolver, so the host is resolved at validation time.
            var validation = DiscoveryUrlValidator.ValidateApproved(xmlUrl, Dns.GetHostAddresses, viaProxy ? proxy : null,
                options.TrustedDiscoveryHosts, approvedAddresses?.Select(a => a.ToString()).ToArray());
            // A failed validation throws with the validator's reason instead of returning null, so
            // callers must handle both exception types.
            if (!validation.IsValid)
            {
                throw new DiscoveryUrlValidationException(validation.Reason);
            }
            return OnPremise.LoadXmlDoc(xmlUrl);
        }

        public bool IsDLPEnabled(ConfigServiceHelpers.ConfigServerType type =
            ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer)
        {
            return V6Config.Get<DlpFileScanTaskOptions>().IsEnabled;
        }

        public bool IsEncrDisabled()
        {
            return OnPremise.IsEncrDisabled();
        }

        public string GetStorageCenterId()
        {
            return V6Config.Get<StorageCenterOptions>().StorageCenterId;
        }

        /// <summary>
        /// The result is nullable, so it is null when the option holds no value.
        /// </summary>
        public bool? GetIsPrimaryConfigServer()
        {
            return V6Config.Get<StorageCenterOptions>().IsPrimaryConfigServer;
        }

        /// <summary>
        /// The default value is passed through unchanged to OnPremise.getRegistryValue.
        /// </summary>
        public string GetRegistryValue(string valueName, string defaultValue = "")
        {
            return OnPremise.getRegistryValue(valueName, defaultValue);
        }

        public string GetStorageLocation()
        {
            return V6Config.Get<StorageCenterOptions>().StorageLocation;
        }

        public string GetZoneID()
        {
            return V6Config.Get<StorageCenterOptions>().ZoneId;
        }
    }
}

/*
 * Declares the on-premises operations a storage zone uses: reading its passphrase, secret and zone
 * and storage identity, and encrypting keys with AES and storing or reading them on disk. It also
 * covers proxy lookup, reachability, permission and configuration checks, and loading XML from a
 * URL, with one variant that also takes approved IP addresses. Several members take a fromCache
 * flag that is true by default, and ClearOnPremiseCache empties that cache.
 */
using System.Collections.Generic;
using System.Net;
using System.Xml;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.ConfigService.Model;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter
{
    public interface IOnPremiseWrapper
    {
        string Send(string url, MeldaRixDownloadLog logInfo);
        string GetPassPhrase();
        string GetZoneSecret();
        string EncryptKeyAES(string encryptionKey, string passPhrase, bool fromCache = true);
        string DecryptKeyAES(string encryptedKey, string passPhrase, bool fromCache = true);
        string ReadKeyFromFile(string keyname, string storageLocation, string fileName, bool throwException = false);
        bool StoreKeyOnDisk(string keyName, string encryptedKey, string storageLocation, string fileName);
        void ClearOnPremiseCache();
        string GetZoneName(string zoneId, bool fromCache = true);
        bool IsCloudStorageEnabled();
        string GetExternalAddress();
        string GetAuthID();
        /// <summary>
        /// This overload takes a user name and password and returns a success flag instead of the
        /// id.
        /// </summary>
        bool GetAuthID(string userName, string password);
        void SetLastErrorMessage(string lastErrorMessage);
        List<Zone> GetZoneList(bool multiTenant);
        StorageProviderType GetStorageProviderType();
        bool IsProxyConfigured();
        IWebProxy GetProxyObject(bool fromCache = true, bool applyDiscoveryTrust = false);
        /// <summary>
        /// Configuration checks here and in IsDLPEnabled default to the primary config server.
        /// </summary>
        bool IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType csType = ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer);
        bool CheckFilePermissions(bool checkIfStorageCenterConfigured = true);
        bool IsMeldaRixReachable();
        string GetPassPhraseFromRegistry();
        XmlDocument LoadXmlDoc(string xmlUrl);
        XmlDocument LoadXmlDocForApproval(string xmlUrl, IPAddress[] approvedAddresses);
        bool IsDLPEnabled(ConfigServiceHelpers.ConfigServerType type = ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer);
        bool IsEncrDisabled();
        string GetStorageCenterId();
        bool? GetIsPrimaryConfigServer();
        string GetRegistryValue(string valueName, string defaultValue = "");
        string GetStorageLocation();
        string GetZoneID();
    }
}

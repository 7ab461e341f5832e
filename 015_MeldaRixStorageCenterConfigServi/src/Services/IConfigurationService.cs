/*
 * Contract for reading and writing the stored configuration of connectors, CIFS, the cloud storage
 * uploader, queue servers, SharePoint and storage centers. Each area has a Get and Set pair for a
 * config object, a set of keyed entries, or both. Keyed entries offer list, get by key name, set
 * one, set many and delete by key name. Every setter and delete reports its outcome as a bool.
 * CIFS config goes through options, though its connectors use the registry. SetAllConfigInRegistry
 * writes a whole StorageZoneConfig in one call.
 */
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface IConfigurationService
    {
        ConnectorsConfig GetConnectorsConfigValuesFromRegistry();
        bool SetConnectorsConfigValuesInRegistry(ConnectorsConfig connectorsConfig);

        CIFSConfig GetCifsConfigFromOptions();
        bool SetCifsConfigUsingOptions(CIFSConfig cifsConfig);

        CIFSInfo GetCifsConnectorFromRegistry(string keyName);
        bool DeleteCifsConnectorFromRegistry(string keyName);
        List<CIFSInfo> GetCifsConnectorsFromRegistry();
        bool SetCifsConnectorsInfoInRegistry(List<CIFSInfo> cifss);
        bool SetCifsConnectorInfoInRegistry(CIFSInfo cifs);

        CloudStorageUploaderConfig GetCloudStorageUploaderSvcConfigValuesFromRegistry();
        bool SetCloudStorageUploaderServiceConfigValuesInRegistry(CloudStorageUploaderConfig cloudStorageUploaderConfig);

        /// <summary>
        /// The plural form takes the full list, while the singular form writes one entry.
        /// </summary>
        bool SetQueueServersInRegistry(List<QueueServerInfo> queueServers);
        bool SetQueueServerInfoInRegistry(QueueServerInfo queueServer);
        List<QueueServerInfo> GetQueueServersFromRegistry();
        QueueServerInfo GetQueueServerFromRegistry(string keyName);
        bool DeleteQueueServerFromRegistry(string keyName);

        SharePointConfig GetSharePointConfigValuesFromRegistry();
        bool SetSharePointConfigValuesInRegistry(SharePointConfig storageCenterSharePointConfig);

        bool SetSharePointConnectorsInfoInRegistry(List<SharePointInfo> spis);
        bool SetSharePointConnectorInfoInRegistry(SharePointInfo spi);
        List<SharePointInfo> GetSharePointConnectorsFromRegistry();
        SharePointInfo GetSharePointConnectorFromRegistry(string keyName);
        bool DeleteSharePointConnectorFromRegistry(string keyName);

        /// <summary>
        /// The same StorageCenterConfig type that SaveConfigContext carries.
        /// </summary>
        StorageCenterConfig GetSCConfigValuesFromRegistry();
        bool SetSCConfigValuesInRegistry(StorageCenterConfig storageCenterConfig);

        bool SetStorageCentersInRegistry(List<StorageCenterInfo> storageCenters);
        bool SetStorageCenterInfoInRegistry(StorageCenterInfo storageCenter);
        List<StorageCenterInfo> GetStorageCentersFromRegistry();
        StorageCenterInfo GetStorageCenterFromRegistry(string keyName);
        bool DeleteStorageCenterFromRegistry(string keyName);

        bool SetAllConfigInRegistry(StorageZoneConfig szConfig);
    }
}

/*
 * Contract for reading and writing each configuration section: connectors, CIFS, the cloud storage
 * uploader, queue servers, SharePoint and the storage center itself. Most sections have a
 * whole-config getter and setter plus per-entry list, single-key get, set and delete calls. Every
 * write reports success as a bool, and SetAllConfigInRegistry writes a whole StorageZoneConfig in
 * one call.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface IConfigurationService
    {
        ConnectorsConfig GetConnectorsConfigValuesFromRegistry();
        bool SetConnectorsConfigValuesInRegistry(ConnectorsConfig connectorsConfig);

        /// <summary>
        /// CIFS config is read and written through options here, while the CIFS connector entries
        /// below use the registry-named calls.
        /// </summary>
        CIFSConfig GetCifsConfigFromOptions();

        bool SetCifsConfigUsingOptions(CIFSConfig cifsConfig);

        /// <summary>
        /// Single entries are addressed by a key name; the list setter takes many entries at once
        /// and the single setter takes one.
        /// </summary>
        CIFSInfo GetCifsConnectorFromRegistry(string keyName);

        bool DeleteCifsConnectorFromRegistry(string keyName);

        List<CIFSInfo> GetCifsConnectorsFromRegistry();

        bool SetCifsConnectorsInfoInRegistry(List<CIFSInfo> cifss);

        bool SetCifsConnectorInfoInRegistry(CIFSInfo cifs);

        CloudStorageUploaderConfig GetCloudStorageUploaderSvcConfigValuesFromRegistry();
        bool SetCloudStorageUploaderServiceConfigValuesInRegistry(CloudStorageUploaderConfig cloudStorageUploaderConfig);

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
        /// Storage center settings follow the same pattern: whole config, then per-entry list, key
        /// lookup, set and delete.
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

/*
 * Gathers a whole zone's configuration in one object: the zone settings, lists of key-value
 * wrappers for storage centers, queue servers and connectors, and the CIFS, SharePoint, uploader
 * and preview settings.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Configuration {

	public class StorageZoneConfig {

		public StorageCenterConfig ZoneConfig { get; set; }
		public List<StorageCenterInfo> storageCenters { get; set; }
		public List<QueueServerInfo> queueSDKServers { get; set; }
		/// <summary>
		/// SCCIFSConfig and cifsConfig share a type but are separate properties, and so are
		/// SCSharePointConfig and sharepointConfig.
		/// </summary>
		public CIFSConfig SCCIFSConfig { get; set; }
		public SharePointConfig SCSharePointConfig { get; set; }
		public ConnectorsConfig connectorsConfig { get; set; }
		public CIFSConfig cifsConfig { get; set; }
		public SharePointConfig sharepointConfig { get; set; }
		public List<CIFSInfo> cifsConnectors { get; set; }
		public List<SharePointInfo> sharepointConnectors { get; set; }
		public CloudStorageUploaderConfig cloudStorageUploaderConfig { get; set; }
		public FilePreviewsConfig onpremPreviewsConfig { get; set; }
	}

}

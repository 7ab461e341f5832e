/*
 * Holds storage uploader settings as strings, one group for Azure and one for S3; nothing here
 * parses them, so S3ForcePathStyle stays text.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration {

	public class CloudStorageUploaderConfig {

		//Azure storage info                
		public string AzureAccountName { get; set; }
		public string AzureSecretKey { get; set; }
		public string AzureContainerName { get; set; }
		public string AzureEndpointSuffix { get; set; }

		//S3 stuff
		public string S3AccessKey { get; set; }
		public string S3SecretKey { get; set; }
		public string S3ContainerName { get; set; }
		public string S3EndpointAddress { get; set; }
		public string S3ForcePathStyle { get; set; }

		/// <summary>
		/// Marked obsolete, so any new use raises a compiler warning, while the property still
		/// binds and serializes.
		/// </summary>
		[Obsolete("Keep this for backwards compatibility with V5")]
		public string StorageProvider { get; set; }
	}
}

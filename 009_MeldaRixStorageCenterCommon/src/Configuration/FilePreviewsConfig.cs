/*
 * Holds file preview settings; ToV5ApiModel fills only wopiUrl and owaUrl, and UpdateFrom reads
 * wopiUrl, owaUrl and previewProvider back.
 */
namespace MeldaRix.StorageCenter.Common.Configuration {

	public class FilePreviewsConfig {
		public string owaUrl { get; set; }
		public string wopiUrl { get; set; }            
		public string previewProvider { get; set; }
		public string approvedDiscoveryUrl { get; set; }
		public string[] approvedDiscoveryAddresses { get; set; }
		public string approvedDiscoveryRevision { get; set; }
	}
}

/*
 * Carries one SharePoint binding's version, external address, hostname and SharePoint address as
 * plain strings.
 */
namespace MeldaRix.StorageCenter.Common.Configuration {

	public class SharePointBinding {
		public string version { get; set; }
		public string externalAddress { get; set; }
		public string hostname { get; set; }
		public string sharepointAddress { get; set; }
	}
}

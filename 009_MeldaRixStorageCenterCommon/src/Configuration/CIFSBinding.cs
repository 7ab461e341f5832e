/*
 * Carries one CIFS binding's version, external address, hostname and CIFS address as plain
 * strings, with no checks.
 */
namespace MeldaRix.StorageCenter.Common.Configuration {

	public class CIFSBinding {
		public string version { get; set; }        
		public string externalAddress { get; set; }
		public string hostname { get; set; }
		public string cifsAddress { get; set; }
	}
}

/*
 * Carries one storage center's version, external address and hostname as plain strings.
 */
namespace MeldaRix.StorageCenter.Common.Configuration {

	public class StorageCenterBinding {
		public string version { get; set; }        
		public string externalAddress { get; set; }
		public string hostname { get; set; }
	}

}

/*
 * Carries one queue SDK binding's version, external address, hostname and queue SDK address as
 * plain strings.
 */
namespace MeldaRix.StorageCenter.Common.Configuration {

    public class QueueSdkBinding {
        public string version { get; set; }        
        public string externalAddress { get; set; }
        public string hostname { get; set; }
		public string queueSdkAddress { get; set; }
    }

}

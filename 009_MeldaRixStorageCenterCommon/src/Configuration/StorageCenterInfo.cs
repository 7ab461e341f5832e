using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Configuration {

	/// <summary>
	/// A single named storage center entry inside the zone message.
	/// </summary>
	public class StorageCenterInfo {
		public StorageCenterInfo(string key, string value) {
			storageCenterInfo = new KeyValuePair<string, string>(key, value);
		}       
		public KeyValuePair<string, string> storageCenterInfo { get; set; }
	}
}

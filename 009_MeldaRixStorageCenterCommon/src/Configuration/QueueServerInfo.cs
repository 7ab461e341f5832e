/*
 * Wraps one key and value in a single pair; StorageZoneConfig lists these as its queueSDKServers.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Configuration {

    public class QueueServerInfo {
        public QueueServerInfo(string key, string value) {
            queueServerInfo = new KeyValuePair<string, string>(key, value);
        }
        public KeyValuePair<string, string> queueServerInfo { get; set; }
    }

}

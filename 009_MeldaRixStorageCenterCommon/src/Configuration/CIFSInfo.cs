/*
 * Wraps one key and value in a single pair; StorageZoneConfig lists these as its cifsConnectors.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Configuration {

    public class CIFSInfo {
        public CIFSInfo(string key, string value) {
            cifsInfo = new KeyValuePair<string, string>(key, value);
        }
        public KeyValuePair<string, string> cifsInfo { get; set; }
    }
   
}

/*
 * Wraps one key and value in a single pair; StorageZoneConfig lists these as its
 * sharepointConnectors.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Configuration
{

    public class SharePointInfo {
        public SharePointInfo(string key, string value) {
            sharePointInfo = new KeyValuePair<string, string>(key, value);
        }
        public KeyValuePair<string, string> sharePointInfo { get; set; }
    }
   
}

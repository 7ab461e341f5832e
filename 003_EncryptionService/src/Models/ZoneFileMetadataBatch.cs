using System.Collections.Generic;

namespace EncryptionService.Models
{
    /// <summary>
    /// One page of zone file metadata, and whether background encryption is switched on for the zone.
    /// </summary>
    public class ZoneFileMetadataBatch
    {
        public List<ZoneFileMetadata> ZoneFiles { get; set; }

        public bool IsBackgroundEncryptionEnabled { get; set; }
    }
}

/*
 * Holds the default encryption context, annotations and tool name that each KMS provider applies.
 */
using System.Collections.Generic;

namespace StorageCenter.EncryptionLibrary.KMS
{
    public class KmsProviderConfig
    {
        public Dictionary<string, string> DefaultEncryptionContext { get; set; }
        public CloudTrailAnnotations Annotations { get; set; }
        public string DefaultToolName { get; set; }
    }
}

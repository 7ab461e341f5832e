/*
 * A wire contract carrying encrypted bytes with their authentication tag and initialization
 * vector, all required on deserialization.
 */
using System.Runtime.Serialization;

namespace CICOHostLibrary.Model
{
    [DataContract]
    public class Request
    {
        [DataMember(IsRequired = true)]
        public byte[] EncryptedData { get; set; }
        [DataMember(IsRequired = true)]
        public byte[] AuthTag { get; set; }
        [DataMember(IsRequired = true)]
        public byte[] InitVector { get; set; }
    }
}

/*
 * Passes strings straight to the static PlatformEncryption ProtectBase64 and UnprotectBase64
 * calls, so callers can reach them through an IPlatformEncryptionWrapper instance.
 */
namespace MeldaRix.Libraries.Security
{
    public class PlatformEncryptionWrapper : IPlatformEncryptionWrapper
    {
        public string ProtectBase64(string value)
        {
            return MeldaRix.StorageCenter.Common.Security.PlatformEncryption.ProtectBase64(value);
        }

        public string UnprotectBase64(string b64String)
        {
            return MeldaRix.StorageCenter.Common.Security.PlatformEncryption.UnprotectBase64(b64String);
        }
    }
}

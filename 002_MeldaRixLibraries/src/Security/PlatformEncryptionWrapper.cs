/*
 * Exposes PlatformEncryption's static Base64 protect and unprotect calls through an instance
 * interface, passing arguments and results through unchanged.
 */
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.Libraries.Security
{
    public class PlatformEncryptionWrapper : IPlatformEncryptionWrapper
    {
        public string ProtectBase64(string value) => PlatformEncryption.ProtectBase64(value);
        public string UnprotectBase64(string b64String) => PlatformEncryption.UnprotectBase64(b64String);
    }
}

/*
 * Declares protecting and unprotecting a value held as Base64 text.
 */
namespace MeldaRix.Libraries.Security
{
    public interface IPlatformEncryptionWrapper
    {
        string ProtectBase64(string value);
        string UnprotectBase64(string b64String);
    }
}

/*
 * Same GCM scheme, except that the key text is encoded one byte per character by
 * Strings.ToByteArray instead of UTF-8; the data stays UTF-8.
 */
using Org.BouncyCastle.Utilities;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms
{
    internal class AesWithEmbeddedMacSaltNonceNoUtf : AesWithEmbeddedMacSaltNonce
    {
        protected override byte[] GetStringBytes( string input )
        {
            return Strings.ToByteArray( input );
        }
    }
}

/*
 * Same legacy scheme, except that Strings.ToByteArray turns the key text into one byte per
 * character instead of UTF-8.
 */
using Org.BouncyCastle.Utilities;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms
{
    internal class AesSymmetricWithHardcodedSaltNoUtf : AesSymmetricWithHardcodedSalt
    {
        public AesSymmetricWithHardcodedSaltNoUtf( bool useDecryptDecompression ) : base( useDecryptDecompression ) { }

        protected override byte[] GetStringBytes( string input )
        {
            return Strings.ToByteArray( input );
        }
    }
}

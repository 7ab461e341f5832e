// Stands in for MeldaRix.Extensions.Security.Hashing.MD5Base of the maker's security library (not served): an MD5
// whose running hash callers feed and finish themselves (HashCore/HashFinal), e.g. over a file read in blocks.
using System.Security.Cryptography;

namespace MeldaRix.Extensions.Security.Hashing
{
    /// <summary>
    /// Routes HashAlgorithm's protected HashCore/HashFinal (used by ComputeHash and TransformBlock)
    /// to the implementation, so that MD5Base can also offer them publicly.
    /// </summary>
    public abstract class MD5Algorithm : MD5
    {
        protected sealed override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            AppendData(array, ibStart, cbSize);
        }

        protected sealed override byte[] HashFinal()
        {
            return FinishHash();
        }

        protected abstract void AppendData(byte[] array, int ibStart, int cbSize);

        protected abstract byte[] FinishHash();
    }

    public abstract class MD5Base : MD5Algorithm
    {
        /// <summary>
        /// Adds bytes to the running hash.
        /// </summary>
        public new void HashCore(byte[] array, int ibStart, int cbSize)
        {
            AppendData(array, ibStart, cbSize);
        }

        /// <summary>
        /// Finishes the running hash and returns it; Initialize starts a new one.
        /// </summary>
        public new byte[] HashFinal()
        {
            var hash = FinishHash();
            HashValue = hash;
            return hash;
        }
    }
}

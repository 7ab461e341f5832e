/*
 * Builds and checks SHA-1 hex digests of a shared secret joined with parameters. Generate joins
 * the secret and parameters with colons, encodes the text as UTF-8, and hashes it with the SHA-1
 * object from an EncryptionWrapper that uses the FIPS flag given at construction. Utils.BytesToHex
 * then turns the hash into text. Verify builds the same digest and compares it with the supplied
 * token.
 */
using Microsoft.Extensions.Options;
using System.Text;

namespace StorageCenter.EncryptionLibrary
{
    public class ParameterHash : IParameterHash
    {
        #region Attributes
        private bool _fipsOnly;
        #endregion

        #region Constructor
        /// <summary>
        /// FIPS mode is off unless requested, and it only affects which SHA-1 object the wrapper
        /// creates.
        /// </summary>
        public ParameterHash(bool fipsOnly = false)
        {
            _fipsOnly = fipsOnly;
        }
        #endregion

        #region Public Interface
        public string Generate(string sharedSecret, params string[] parameters)
        {
            // For example, Generate("s", "a", "b") hashes "s:a:b", and with no parameters only "s"
            // is hashed. Colons are not escaped, so ("s", "a:b") gives the same hash as ("s", "a",
            // "b").
            var data = new StringBuilder();
            // Start with the shared secret
            data.Append(sharedSecret);
            // Add all other parameters
            foreach (string parameter in parameters)
            {
                data.Append(":");
                data.Append(parameter);
            }
            // return the string of the hash
            return GetSha1String(data.ToString());
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive string comparison, so the token must match the letter
        /// case that BytesToHex produces.
        /// </summary>
        public bool Verify(string authToken, string sharedSecret, params string[] parameters)
        {
            // Generate the new hash
            string generateAuthHash = Generate(sharedSecret, parameters);
            // Compare and return
            return (authToken == generateAuthHash);
        }
        #endregion

        #region Helpers

        private byte[] GetSha1Bytes(byte[] data)
        {
			// A new wrapper is built for every hash with only FipsOnly set, so no other option can
			// change the result.
			return new EncryptionWrapper(Options.Create(new EncryptionOptions { FipsOnly = _fipsOnly })).CreateSHA1Object().ComputeHash(data);
        }

        private byte[] GetSha1Bytes(string data)
        {
            return GetSha1Bytes(Encoding.UTF8.GetBytes(data));
        }

        private string GetSha1String(byte[] data)
        {
            return Utils.BytesToHex(GetSha1Bytes(data));
        }

        private string GetSha1String(string data)
        {
            return GetSha1String(Encoding.UTF8.GetBytes(data));
        }
        #endregion

    }
}

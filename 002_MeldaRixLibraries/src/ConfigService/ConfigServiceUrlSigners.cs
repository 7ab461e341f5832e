using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Libraries.ConfigService
{
    /// <summary>
    /// Signs a config service URL for its "h" query parameter.
    /// </summary>
    public interface IConfigServiceUrlSigner
    {
        /// <summary>
        /// URL-escaped base64 HMAC-SHA256 of url. A blank passPhrase falls back to the stored one;
        /// null when there is none.
        /// </summary>
        string GetHash(string url, string passPhrase);
    }

    public interface IConfigServiceUrlSignerFactory
    {
        IConfigServiceUrlSigner GetConfigServiceUrlSigner(string configServiceUrl);
    }

    /// <summary>
    /// HMAC keyed with the pass phrase itself.
    /// </summary>
    public class ConfigServiceUrlSignerUsingPassPhrase : IConfigServiceUrlSigner
    {
        public string GetHash(string url, string passPhrase)
        {
            passPhrase = string.IsNullOrWhiteSpace(passPhrase) ? StorageCenter.OnPremise.GetPassPhraseFromRegistry() : passPhrase;
            if (string.IsNullOrWhiteSpace(passPhrase))
            {
                return null;
            }
            return Sign(url, GetKey(passPhrase));
        }

        protected virtual byte[] GetKey(string passPhrase)
        {
            return Encoding.UTF8.GetBytes(passPhrase);
        }

        private static string Sign(string url, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(url ?? string.Empty))));
            }
        }
    }

    /// <summary>
    /// HMAC keyed with the SHA-256 of the pass phrase, so the key is never the phrase itself.
    /// </summary>
    public class ConfigServiceUrlSignerUsingHashedPassPhrase : ConfigServiceUrlSignerUsingPassPhrase
    {
        protected override byte[] GetKey(string passPhrase)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(passPhrase));
            }
        }
    }

    /// <summary>
    /// Config services verify the hashed pass phrase signature first, so that is the one used.
    /// </summary>
    public class ConfigServiceUrlSignerFactory : IConfigServiceUrlSignerFactory
    {
        private static readonly IConfigServiceUrlSigner Signer = new ConfigServiceUrlSignerUsingHashedPassPhrase();

        public IConfigServiceUrlSigner GetConfigServiceUrlSigner(string configServiceUrl)
        {
            return Signer;
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API
{
    /// <summary>
    /// Holds the host and credentials used to build and sign every request.
    /// </summary>
    public class SFContext
    {
        public const string DefaultDomain = "meldarix.com";

        private string _Subdomain;

        public string AuthId { get; set; }
        public string ZoneId { get; set; }
        public string ZoneSecret { get; set; }
        public string OperationId { get; set; }

        public string Subdomain
        {
            get
            {
                return _Subdomain;
            }
            set
            {
                _Subdomain = value;


                // At least for now, we have to have the subdomain contain a . to identify it as the full domain
                // So just stick .meldarix.com on if it isn't there
                if (_Subdomain.IndexOf('.') < 0)
                {
                    // For example, "acme" becomes "acme.meldarix.com", while "files.example.org" is
                    // left as it is.
                    _Subdomain += "." + DefaultDomain;
                }

            }
        }

        public SFContext(string subdomain, Zone zone, string operationId)
        {
            Subdomain = subdomain;
            ZoneId = zone.Id;
            ZoneSecret = zone.Secret;
            OperationId = operationId;
        }

        /// <summary>
        /// Signs only the path and query, so the host can change without altering the hash.
        /// ZoneSecret must be valid Base64 or this throws.
        /// </summary>
        public string Sign(string uri)
        {
            Uri uriObj = new Uri(uri);
            string s = uriObj.PathAndQuery;

            HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(ZoneSecret));

            return Convert.ToBase64String(hmac.ComputeHash(new UTF8Encoding().GetBytes(s)));
        }
    }

    /// <summary>
    /// Zone id and its Base64 secret, used for HMAC request signing.
    /// </summary>
    public class Zone
    {
        public string Id { get; set; }

        public string Secret { get; set; }
    }
}

using System;

namespace FileCopyService.API
{
    /// <summary>
    ///     Provides the context for making SDK REST API calls
    /// </summary>
    public class SFContext
    {
        private string _Subdomain;

        /// <summary>
        ///     Gets or sets AuthId. The AuthId obtained after login.
        /// </summary>
        public string AuthId { get; set; }

        /// <summary>
        ///     Gets or sets ZoneId. The ZoneId for the Storage Center.
        /// </summary>
        public string ZoneId { get; set; }

        /// <summary>
        ///     Gets or sets ZoneSecret. The ZoneId for signing the requests when the Storage Center has been configured with a Zone Secret.
        /// </summary>
        public string ZoneSecret { get; set; }

        /// <summary>
        ///     Gets or sets OperationId. An Operation Id assigned by the StorageCenter for a specific operation being executed.
        /// </summary>
        public string OperationId { get; set; }

        /// <summary>
        ///     Gets or sets Subdomain.
        ///     If it holds no domain, meldarix.com is appended.
        /// </summary>
        public string Subdomain
        {
            get
            {
                return _Subdomain;
            }

            set
            {
                // The raw value is stored before the checks, so null or whitespace is kept
                // unchanged.
                _Subdomain = value;
                if (string.IsNullOrWhiteSpace(_Subdomain))
                {
                    return;
                }

                // A bare name such as "acme" becomes "acme.meldarix.com"; anything containing a
                // dot is kept as given.
                if (_Subdomain.IndexOf('.') < 0)
                {
                    _Subdomain += "." + DefaultDomain;
                }
            }
        }

        public SFContext(string subdomain, Zone zone, string operationId)
        {
            // Assigned through the property so the default domain is appended here too.
            this.Subdomain = subdomain;
            // A null zone throws here.
            ZoneId = zone.Id;
            ZoneSecret = zone.Secret;
            OperationId = operationId;
        }

        public const string DefaultDomain = "meldarix.com";

        /// <summary>
        ///     Generates an HMAC-SHA256 signature for a given uri.
        /// </summary>
        ///
        /// <param name="uri">
        ///     The absolute URI to which an HMAC-SHA256 hash has to be calculated.
        /// </param>
        ///
        /// <returns>
        ///     Signature for the uri.
        /// </returns>
        public String Sign(String uri)
        {
            // Throws on a relative or malformed URI.
            Uri myUri = new Uri(uri);
            // Only the path and query are signed, so the scheme and host do not affect the
            // signature.
            string uriPath = myUri.PathAndQuery;

            // ZoneSecret must be valid Base64; null or malformed text throws here.
            var hash = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(ZoneSecret));
            return Convert.ToBase64String(hash.ComputeHash(new System.Text.UTF8Encoding().GetBytes(uriPath)));
        }
    }
}

/*
 * Signs a URL by adding a "token" query parameter that holds an HS256 JWT of the verb, user,
 * account, expiry and full URL. Verification takes that token out, rebuilds the URL without it and
 * compares the result with the URL stored in the claims. Both sides use the lazily created
 * JwsEncoder keyed by the UTF-8 bytes of Secret, so signer and verifier must share the secret.
 */
using System;
using System.Web;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt
{
    public class JwtUrlSignatureHelper
    {
        /// <summary>
        /// Signatures live 120 minutes unless SignatureTTLInMinutes is changed before signing.
        /// </summary>
        private const int DefaultSignatureTTLInMinutes = 2 * 60;
        private const string TokenParamName = "token";

        private IJwsEncoder _jwsEncoder;

        public IJwsEncoder JwsEncoder
        {
            get
            {
                // Built on first use unless another encoder was assigned; the secret's UTF-8 bytes
                // are padded or truncated to 32 bytes without throwing.
                return _jwsEncoder ?? (_jwsEncoder = new JwsEncoder(System.Text.Encoding.UTF8.GetBytes(Secret), false));
            }
            set
            {
                _jwsEncoder = value;
            }
        }
        public string Secret { get; }
        public int SignatureTTLInMinutes { get; set; } = DefaultSignatureTTLInMinutes;

        public JwtUrlSignatureHelper(string secret)
        {
            if (string.IsNullOrEmpty(secret))
            {
                throw new ArgumentNullException(nameof(secret));
            }

            Secret = secret;
        }

        public Uri SignUrlWithJwt(string verb, Uri url, string userId, string accountId = "")
        {
            var controllerUri = url;
            var jwtUrlSignaturePayload = new JwtUrlSignaturePayload
            {
                Verb = verb,
                Expiration = DateTime.Now.AddMinutes(SignatureTTLInMinutes).ToUnixTime(),
                UserId = userId,
                AccountId = accountId,
                Url = controllerUri.AbsoluteUri
            };

            // The signed Url is the address as it stood before the token parameter was added,
            // which is why verification removes that parameter before comparing.
            var encodedSignature = JwsEncoder.Encode(jwtUrlSignaturePayload);
            var queryString = HttpUtility.ParseQueryString(url.Query);
            // Sets or overwrites the token parameter and keeps the other query parameters.
            queryString[TokenParamName] = encodedSignature.Token;

            // Rebuilding from scheme, host, port and path drops any fragment and user info from
            // the result.
            var builder = new UriBuilder(url.Scheme, url.Host, url.Port, url.AbsolutePath)
            {
                Query = queryString.ToString()
            };

            var uri = new Uri(builder.Uri.AbsoluteUri);
            return uri;
        }

        public JwtUrlSignaturePayload VerifyJwtSignedUrl(string verb, Uri signedUrl)
        {
            var queryString = HttpUtility.ParseQueryString(signedUrl.Query);
            var token = queryString[TokenParamName];
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new UnauthorizedAccessException("Token cannot be null or whitespace");
            }
            queryString.Remove(TokenParamName);

            var uriBuilder = new UriBuilder(signedUrl.Scheme, signedUrl.Host, signedUrl.Port, signedUrl.AbsolutePath);
            uriBuilder.Query = queryString.ToString();
            var decodedJwt = JwsEncoder.Decode<JwtUrlSignaturePayload>(token);
            // The verb check ignores case, and the stored URL goes through the same
            // ParseQueryString rebuild as the incoming one, so both sides are encoded alike before
            // the case-insensitive match.
            if (!decodedJwt.Verb.Equals(verb, StringComparison.OrdinalIgnoreCase)
                || !NormalizeUrl(new Uri(decodedJwt.Url)).Equals(uriBuilder.Uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Invalid token");
            }

            // Expiry is checked only after the signature, verb and URL checks, using the same
            // ToUnixTime conversion as at signing.
            if (decodedJwt.Expiration < DateTime.Now.ToUnixTime())
            {
                throw new UnauthorizedAccessException("Token is expired");
            }

            return decodedJwt;
        }

        private static string NormalizeUrl(Uri url)
        {
            var builder = new UriBuilder(url.Scheme, url.Host, url.Port, url.AbsolutePath)
            {
                Query = HttpUtility.ParseQueryString(url.Query).ToString()
            };
            return builder.Uri.AbsoluteUri;
        }
    }
}

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;

using MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions;

/// <summary>
/// Signs and verifies short-lived URLs with a JWT carried in the token query parameter.
/// A signed URL remains valid until its expiration.
/// </summary>
public class JwtUrlSignatureHelper
{
    /// <summary>
    /// Fallback TTL when no explicit TTL is configured.
    /// </summary>
    private const int DefaultSignatureTTLInMinutes = 120;
    /// <summary>
    /// Verification removes this parameter before rebuilding the URL it compares against.
    /// </summary>
    private const string TokenParamName = "token";

    private IJwsEncoder _jwsEncoder;

    public string Secret { get; }

    /// <summary>
    /// Lifetime of generated JWT URL-signature tokens in minutes.
    /// </summary>
    public int SignatureTTLInMinutes { get; set; } = DefaultSignatureTTLInMinutes;

    public JwtUrlSignatureHelper(string secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentNullException(nameof(secret));
        }

        Secret = secret;
    }

    /// <summary>
    /// Property for the JWS encoder
    /// </summary>
    public IJwsEncoder JwsEncoder
    {
        // Built lazily from the UTF-8 bytes of Secret; each construction also resets the
        // process-wide JSON mapper.
        get { return _jwsEncoder ??= new JwsEncoder(Encoding.UTF8.GetBytes(Secret)); }
        set { _jwsEncoder = value; }
    }

    /// <summary>
    /// Appends the JWT as a query parameter to the provided URL - To allow for URL Signature validation
    /// </summary>
    /// <param name="verb">The type of HTTP verb the consumer will be using to call this URL</param>
    /// <param name="url">The URL to add the signature to</param>
    /// <param name="userId">The user who is permitted to access the URL associated with this signature</param>
    /// <param name="accountId">The account id of the user</param>
    /// <returns>The signed URL</returns>
    public Uri SignUrlWithJwt(string verb, Uri url, string userId, string accountId = "")
    {
        // Signing and verification both take DateTime.Now through ToUnixTime, so expiry stays
        // consistent between them. The default TTL is 120 minutes.
        var tokenData = new JwtUrlSignaturePayload
        {
            Verb = verb,
            Expiration = DateTime.Now.AddMinutes(SignatureTTLInMinutes).ToUnixTime(),
            UserId = userId,
            AccountId = accountId,
            Url = url.AbsoluteUri
        };

        EncodedJwt encodedToken = JwsEncoder.Encode(tokenData);
        NameValueCollection newCollection = HttpUtility.ParseQueryString(url.Query);
        // Any existing token parameter is overwritten rather than duplicated.
        newCollection[TokenParamName] = encodedToken.Token;

        // Rebuilt from scheme, host, port, path and query only, so userinfo and fragment are
        // dropped.
        var returnUrl = new Uri(new UriBuilder(url.Scheme, url.Host, url.Port, url.AbsolutePath)
        {
            Query = newCollection.ToString()
        }.Uri.AbsoluteUri);

        return returnUrl;
    }

    /// <summary>
    /// Validates whether the verb/url associated with the URL is accurate - Uses JWT on the token part of Url
    /// </summary>
    /// <param name="verb">The expected HTTP verb - verified that the URL was chosen in the correct way</param>
    /// <param name="signedUrl">The signed URL - Using JWT in the token part of the URL</param>
    /// <returns>The decoded payload</returns>
    public JwtUrlSignaturePayload VerifyJwtSignedUrl(string verb, Uri signedUrl)
    {
        NameValueCollection signedUrlQueryCollection = HttpUtility.ParseQueryString(signedUrl.Query);
        string jwsToken = signedUrlQueryCollection[TokenParamName];

        // It's possible someone will try to maliciously create a URL that accidentally thinks it is correct and/or returns {"token":null}
        if (string.IsNullOrWhiteSpace(jwsToken))
        {
            // A missing or blank token fails before any decoding.
            throw new UnauthorizedAccessException("Token cannot be null or whitespace");
        }

        //Remove unwanted variables from the signed url before comparison -- those are assumed fair game to change since they are not part of the signed "contract"
        signedUrlQueryCollection.Remove(TokenParamName);

        // Rebuilt the same way as in SignUrlWithJwt, so an untouched signed URL reproduces the
        // signed Url. Any other added or changed parameter breaks the match.
        var cleanedUrl = new UriBuilder(signedUrl.Scheme, signedUrl.Host, signedUrl.Port, signedUrl.AbsolutePath)
        {
            Query = signedUrlQueryCollection.ToString()
        };

        // A bad signature throws here, before verb, URL or expiry are checked.
        JwtUrlSignaturePayload decodedToken = JwsEncoder.Decode<JwtUrlSignaturePayload>(jwsToken);

        // Verb and URL are compared ignoring case.
        if (!decodedToken.Verb.Equals(verb, StringComparison.OrdinalIgnoreCase) ||
            !NormalizeUrl(new Uri(decodedToken.Url)).Equals(cleanedUrl.Uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Invalid token");
        }

        // A token stays valid through its exp second; only a strictly earlier exp is rejected.
        if (decodedToken.Expiration < DateTime.Now.ToUnixTime())
        {
            throw new UnauthorizedAccessException("Token is expired");
        }

        return decodedToken;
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

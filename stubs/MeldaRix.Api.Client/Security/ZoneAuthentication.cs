// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Security, .Security.Cryptography): zone
// authentication, which signs every API request with the zone secret (HMAC-SHA256).
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Api.Client.Security.Cryptography;

namespace MeldaRix.Api.Client.Security
{
    /// <summary>Changes a request before it is sent (adds what authenticates it).</summary>
    public interface ICustomAuthentication
    {
        HttpRequestMessage SignBeforeSending(HttpRequestMessage requestMessage);
    }

    /// <summary>
    /// Signs a request as the zone (or as a user of the zone when UserId is set). The query gets
    /// zoneid, zuid (when a user is set), zsid (when a secret id is set) and timestamp (UTC ticks); then
    /// h = base64(HMAC-SHA256(zone secret, path and query up to "&amp;h=")), percent-escaped, is appended
    /// last, the form the zone's own services check (OnPremise.Sign). The zone secret is base64 text, as
    /// the zone keeps it.
    /// </summary>
    public class ZoneAuthentication : ICustomAuthentication
    {
        public ZoneAuthentication(string zoneId, string zoneSecret, string zoneSecretId = null, string userId = null)
        {
            ZoneId = zoneId;
            ZoneSecret = zoneSecret;
            ZoneSecretId = zoneSecretId;
            UserId = userId;
        }

        public string ZoneId { get; set; }

        public string ZoneSecret { get; set; }

        public string ZoneSecretId { get; set; }

        public string UserId { get; set; }

        public HttpRequestMessage SignBeforeSending(HttpRequestMessage requestMessage)
        {
            requestMessage.RequestUri = Sign(requestMessage.RequestUri, DateTime.UtcNow);
            return requestMessage;
        }

        /// <summary>The signed address for <paramref name="uri"/> at time <paramref name="utcNow"/>.</summary>
        public Uri Sign(Uri uri, DateTime utcNow)
        {
            string text = RemoveAuthParams(uri.AbsoluteUri);
            var sb = new StringBuilder(text);
            sb.Append(text.Contains("?") ? '&' : '?');
            sb.Append("zoneid=").Append(Uri.EscapeDataString(ZoneId ?? string.Empty));
            if (!string.IsNullOrEmpty(UserId))
            {
                sb.Append("&zuid=").Append(Uri.EscapeDataString(UserId));
            }
            if (!string.IsNullOrEmpty(ZoneSecretId))
            {
                sb.Append("&zsid=").Append(Uri.EscapeDataString(ZoneSecretId));
            }
            sb.Append("&timestamp=").Append(utcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            string unsigned = sb.ToString();
            string h = HmacSha256Provider.ComputeBase64(Convert.FromBase64String(ZoneSecret ?? string.Empty), new Uri(unsigned).PathAndQuery);
            return new Uri(unsigned + "&h=" + Uri.EscapeDataString(h));
        }

        /// <summary>Drops parameters a previous signing added, so a resent request is signed afresh.</summary>
        private static string RemoveAuthParams(string url)
        {
            int q = url.IndexOf('?');
            if (q < 0)
            {
                return url;
            }
            string[] pairs = url.Substring(q + 1).Split('&');
            var kept = new StringBuilder();
            foreach (string pair in pairs)
            {
                string key = pair.Split('=')[0];
                if (key == "zoneid" || key == "zuid" || key == "zsid" || key == "timestamp" || key == "h" || pair.Length == 0)
                {
                    continue;
                }
                kept.Append(kept.Length == 0 ? "" : "&").Append(pair);
            }
            return kept.Length == 0 ? url.Substring(0, q) : url.Substring(0, q + 1) + kept;
        }
    }
}

namespace MeldaRix.Api.Client.Security.Cryptography
{
    /// <summary>The HMAC-SHA256 the client signs with.</summary>
    public class HmacSha256Provider
    {
        private static HmacSha256Provider _registered;

        /// <summary>Makes this provider the one zone authentication uses.</summary>
        public static void Register()
        {
            _registered = new HmacSha256Provider();
        }

        public byte[] ComputeHash(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        internal static string ComputeBase64(byte[] key, string text)
        {
            return Convert.ToBase64String((_registered ?? new HmacSha256Provider()).ComputeHash(key, Encoding.UTF8.GetBytes(text)));
        }
    }
}

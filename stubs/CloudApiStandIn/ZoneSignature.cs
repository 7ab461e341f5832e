// Plain stand-in for the maker's cloud API: the checks of signed requests.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

namespace CloudApiStandIn
{
    /// <summary>
    /// Checks the signatures the on-premises side sends:
    /// - API (/sf/v3) requests: query zoneid (a zone id, or "zoneid*bot"), optional zuid, timestamp
    ///   (UTC ticks, within five minutes of now) and, last, h = base64(HMAC-SHA256(zone secret, path and
    ///   query up to "&amp;h=")).
    /// - links the on-premises side builds itself (downloads, the WOPI bootstrapper) and v1 REST requests
    ///   (queue.aspx, file.aspx, storagecenter.aspx notices): zoneid (or zsid), an optional exp (Unix
    ///   seconds, not yet passed) and h = base64(HMAC-SHA256(zone secret, path and query up to "&amp;h=")).
    /// - URLs of the replacement's UrlSigner (zsid, exp required, h), see <see cref="CheckUrlSigned"/>.
    /// </summary>
    public static class ZoneSignature
    {
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

        public static string RawPathAndQuery(HttpContext context)
        {
            return context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? (context.Request.Path + context.Request.QueryString);
        }

        /// <summary>The zone the request is signed for, or an error text.</summary>
        public static (ZoneRecord Zone, string Error) CheckApi(HttpContext context, Store store)
        {
            string zoneParam = context.Request.Query["zoneid"];
            string h = context.Request.Query["h"];
            string ts = context.Request.Query["timestamp"];
            if (!string.IsNullOrEmpty(zoneParam) && !string.IsNullOrEmpty(h) && string.IsNullOrEmpty(ts))
            {
                return CheckRest(context, store);
            }
            if (string.IsNullOrEmpty(zoneParam) && !string.IsNullOrEmpty(context.Request.Query["zsid"]))
            {
                return CheckUrlSigned(context, store);
            }
            if (string.IsNullOrEmpty(zoneParam) || string.IsNullOrEmpty(h) || string.IsNullOrEmpty(ts))
            {
                return (null, "Missing zone authentication");
            }
            string zoneId = zoneParam.Split('*')[0];
            if (!store.Zones.TryGetValue(zoneId, out ZoneRecord zone))
            {
                return (null, "Unknown zone");
            }
            if (!long.TryParse(ts, out long ticks) || Math.Abs((DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).Ticks) > Window.Ticks)
            {
                return (null, "Request timestamp outside the allowed window");
            }
            string url = RawPathAndQuery(context);
            int at = url.IndexOf("&h=", StringComparison.Ordinal);
            if (at < 0 || !Matches(zone.Secret, url.Substring(0, at), h))
            {
                return (null, "Invalid zone signature");
            }
            return (zone, null);
        }

        public static (ZoneRecord Zone, string Error) CheckRest(HttpContext context, Store store)
        {
            // The zone is named by zoneid, or (links the zone's upload carried on) by zsid.
            string zoneId = ((string)context.Request.Query["zoneid"] ?? (string)context.Request.Query["zsid"] ?? string.Empty).Split('*')[0];
            string h = context.Request.Query["h"];
            if (string.IsNullOrEmpty(zoneId) || string.IsNullOrEmpty(h) || !store.Zones.TryGetValue(zoneId, out ZoneRecord zone))
            {
                return (null, "Missing or unknown zone");
            }
            string pq = RawPathAndQuery(context);
            int at = pq.IndexOf("&h=", StringComparison.Ordinal);
            if (at < 0 || !Matches(zone.Secret, pq.Substring(0, at), h))
            {
                return (null, "Invalid zone signature");
            }
            string exp = context.Request.Query["exp"];
            if (!string.IsNullOrEmpty(exp) && (!long.TryParse(exp, out long seconds) || DateTimeOffset.FromUnixTimeSeconds(seconds) < DateTimeOffset.UtcNow))
            {
                return (null, "The link has expired");
            }
            return (zone, null);
        }

        /// <summary>
        /// The form the replacement's UrlSigner makes: zsid (the zone), ht, exp (Unix seconds, required, not
        /// yet passed), token, optional zuid/acp, and last h = base64(HMAC-SHA256(zone secret, path and
        /// query up to "&amp;h=")).
        /// </summary>
        public static (ZoneRecord Zone, string Error) CheckUrlSigned(HttpContext context, Store store)
        {
            string zoneId = context.Request.Query["zsid"];
            string h = context.Request.Query["h"];
            string exp = context.Request.Query["exp"];
            if (string.IsNullOrEmpty(zoneId) || string.IsNullOrEmpty(h) || string.IsNullOrEmpty(exp) || !store.Zones.TryGetValue(zoneId, out ZoneRecord zone))
            {
                return (null, "Missing or unknown zone");
            }
            string pq = RawPathAndQuery(context);
            int at = pq.IndexOf("&h=", StringComparison.Ordinal);
            if (at < 0 || !Matches(zone.Secret, pq.Substring(0, at), h))
            {
                return (null, "Invalid zone signature");
            }
            if (!long.TryParse(exp, out long seconds) || DateTimeOffset.FromUnixTimeSeconds(seconds) < DateTimeOffset.UtcNow)
            {
                return (null, "The link has expired");
            }
            return (zone, null);
        }

        public static string Sign(string secret, string text)
        {
            using var hmac = new HMACSHA256(Convert.FromBase64String(secret));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static bool Matches(string secret, string signed, string h)
        {
            byte[] expected = Encoding.ASCII.GetBytes(Sign(secret, signed));
            byte[] given = Encoding.ASCII.GetBytes(h);
            return expected.Length == given.Length && CryptographicOperations.FixedTimeEquals(expected, given);
        }
    }
}

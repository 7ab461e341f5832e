/*
 * Signing helpers built on SHA-256 and HMAC-SHA256, with hex and Base64 encoders, Unix-time
 * conversion and dictionary/query-string conversion. A dictionary signature sorts the keys
 * case-insensitively and skips keys that start with an underscore. It URL-encodes the rest into
 * key=value pairs joined by & and Base64-encodes the HMAC of that text. Verification recomputes
 * the signature and compares it with the value stored under _hmac.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace StorageCenter.Api.Proxy.Server.Utility
{
    public class HMAC
    {
        /// <summary>
        /// Starts with an underscore, so the stored signature is left out of its own computation.
        /// </summary>
        const String SignatureKey = "_hmac";
        /// <summary>
        /// Has no UTC kind and subtraction ignores kind, so callers pass UTC times, as
        /// UnixTimeUtcNow does.
        /// </summary>
        static DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);
        public static string BytesToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                // Two lowercase hex digits per byte, e.g. 10 becomes 0a.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static string BytesToBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] SHA256ToBytes(byte[] data)
        {
            var sha = new SHA256Managed();
            return sha.ComputeHash(data);
        }

        public static byte[] SHA256ToBytes(string data)
        {
            return SHA256ToBytes(Encoding.UTF8.GetBytes(data));
        }

        public static byte[] HMAC256ToBytes(byte[] data, byte[] key)
        {
            var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(data);
        }

        public static byte[] HMAC256ToBytes(string data, byte[] key)
        {
            return HMAC256ToBytes(Encoding.UTF8.GetBytes(data), key);
        }


        public static long DateTimeToUnixTime(DateTime dateTime)
        {
            // Times before 1970 clamp to 0, and the cast drops fractional seconds, so 90.7 s after
            // the epoch gives 90.
            if (dateTime < HMAC.unixEpoch)
                return 0;
            TimeSpan timeSpan = dateTime.Subtract(HMAC.unixEpoch);
            return (long)timeSpan.TotalSeconds;
        }

        public static DateTime UnixTimeToDateTime(long unixTime)
        {
            return HMAC.unixEpoch.AddSeconds(unixTime);
        }

        public long UnixTimeUtcNow()
        {
            return HMAC.DateTimeToUnixTime(DateTime.UtcNow);
        }

        public static string DictionaryToQueryString(Dictionary<string, string> dict)
        {
            if (dict.Count == 0)
                return "";

            string[] keys = new string[dict.Count];
            dict.Keys.CopyTo(keys, 0);
            StringBuilder sb = new StringBuilder();

            // Only values are URL-encoded here; keys go in as given and in dictionary order,
            // unlike the signing format.
            for (int i = 0; i < keys.Length; i++)
            {
                sb.Append(keys[i]);
                sb.Append("=");
                sb.Append(HttpUtility.UrlEncode(dict[keys[i]]) ?? "");
                sb.Append("&");
            }

            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }

        public static Dictionary<string, string> QueryStringToDictionary(string queryString)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] ab = queryString.Split(new char[] { '&' });

            foreach (var p in ab)
            {
                var kv = p.Split(new char[] { '=' });
                // Pieces without exactly one '=' are skipped, so a=b=c and a bare flag are lost; a
                // repeated key makes Add throw.
                if (kv.Length == 2)
                {
                    result.Add(HttpUtility.UrlDecode(kv[0]), HttpUtility.UrlDecode(kv[1]));
                }
            }

            return result;
        }

        public static bool VerifyDictionaryHMAC(Dictionary<string, string> dict, byte[] sharedSecret)
        {
            // No signature entry means failure without hashing.
            if (!dict.ContainsKey(SignatureKey))
            {
                return false;
            }

            string hmac = dict[SignatureKey];
            string calculatedHMAC = CalculateDictionaryHMAC(dict, sharedSecret);

            return FixedTimeEquals(hmac, calculatedHMAC);
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a == null || b == null)
                return a == b;
            // Seeding with the length difference makes unequal lengths fail, and every shared
            // position is checked without an early exit.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public static String CalculateDictionaryHMAC(Dictionary<string, string> dict, byte[] sharedSecret)
        {
            string[] keys = new string[dict.Count];
            dict.Keys.CopyTo(keys, 0);
            // Sorting with the invariant culture makes signer and verifier agree on order whatever
            // the dictionary's insertion order.
            Array.Sort(keys, new CaseInsensitiveComparer(CultureInfo.InvariantCulture));
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < keys.Length; i++)
            {
                if (!keys[i].StartsWith("_"))
                {
                    sb.Append(HttpUtility.UrlEncode(keys[i]));
                    sb.Append("=");
                    // UrlEncode returns null for a null value, which is written as empty.
                    sb.Append(HttpUtility.UrlEncode(dict[keys[i]]) ?? "");
                    sb.Append("&");
                }
            }

            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);

            var str = sb.ToString();


            String hmac = "";
            // Any hashing failure yields an empty string instead of an exception.
            try
            {
                hmac = BytesToBase64(HMAC256ToBytes(sb.ToString(), sharedSecret));
            }
            catch
            {
                hmac = "";
            }
            return hmac;
        }

        public static String CalculateStringArrayHMAC(string[] keys, byte[] sharedSecret)
        {
            // Sorts the caller's array in place, so the passed array's order changes.
            Array.Sort(keys, new CaseInsensitiveComparer(CultureInfo.InvariantCulture));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < keys.Length; i++)
            {
                // Encoded ids are appended with no separator between them.
                if (!keys[i].StartsWith("_")) sb.Append(HttpUtility.UrlEncode(keys[i]));
            }
            if (sb.Length > 0) sb.Remove(sb.Length - 1, 1);
            var tempString = sb.ToString();
            String hmac = "";
            try
            {
                hmac = BytesToBase64(HMAC256ToBytes(tempString, sharedSecret));
            }
            catch
            {
                hmac = "";
            }
            return hmac;
        }
    }
}

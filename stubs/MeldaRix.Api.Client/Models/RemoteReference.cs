// Stands in for the maker's API models (MeldaRix.Api.Models.RemoteReference): the reference from a cloud
// symbolic link to an item inside a connector, carried in the "root" parameter, the "iospath" parameter
// and the sfroot cookies.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace MeldaRix.Api.Models
{
    /// <summary>
    /// Encoded as a query string: zid (zone), uid (user), cid (child item id), path (item id path),
    /// slid (symbolic link id) and slp (symbolic link parent URL), each percent-escaped; Encode(true)
    /// gives that text as URL-safe base64. Decode reads either form.
    /// </summary>
    public class RemoteReference
    {
        public string ZoneId { get; set; }

        public string UserId { get; set; }

        public string ChildItemId { get; set; }

        public string ItemIdPath { get; set; }

        public string SymbolicLinkId { get; set; }

        public Uri SymbolicLinkParent { get; set; }

        public string Encode(bool base64 = false)
        {
            var sb = new StringBuilder();
            Append(sb, "zid", ZoneId);
            Append(sb, "uid", UserId);
            Append(sb, "cid", ChildItemId);
            Append(sb, "path", ItemIdPath);
            Append(sb, "slid", SymbolicLinkId);
            Append(sb, "slp", SymbolicLinkParent?.AbsoluteUri);
            string text = sb.ToString();
            return base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_') : text;
        }

        /// <summary>Null when the text holds no child item id.</summary>
        public static RemoteReference Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return null;
            }
            string text = encoded;
            if (!text.Contains("="))
            {
                string b64 = text.Replace('-', '+').Replace('_', '/');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                text = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            NameValueCollection values = Parse(text);
            if (string.IsNullOrEmpty(values["cid"]))
            {
                return null;
            }
            return new RemoteReference
            {
                ZoneId = values["zid"],
                UserId = values["uid"],
                ChildItemId = values["cid"],
                ItemIdPath = values["path"],
                SymbolicLinkId = values["slid"],
                SymbolicLinkParent = string.IsNullOrEmpty(values["slp"]) ? null : new Uri(values["slp"])
            };
        }

        /// <summary>
        /// The iOS clients send the reference without its parent link; when the parent is missing it is
        /// taken to be the API root of the request's host.
        /// </summary>
        public static RemoteReference DecodeiOS(Uri requestUri, string iosPath)
        {
            RemoteReference reference = Decode(iosPath);
            if (reference != null && reference.SymbolicLinkParent == null && requestUri != null && !string.IsNullOrEmpty(reference.SymbolicLinkId))
            {
                reference.SymbolicLinkParent = new Uri(requestUri.GetLeftPart(UriPartial.Authority) + "/");
            }
            return reference;
        }

        private static void Append(StringBuilder sb, string key, string value)
        {
            if (value == null)
            {
                return;
            }
            sb.Append(sb.Length == 0 ? "" : "&").Append(key).Append('=').Append(Uri.EscapeDataString(value));
        }

        private static NameValueCollection Parse(string text)
        {
            var result = new NameValueCollection();
            foreach (string pair in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                result[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return result;
        }
    }

    /// <summary>Reads an API model as the type its "odata.type" names (e.g. an Item that is a Folder).</summary>
    public class ODataConverter : Newtonsoft.Json.JsonConverter
    {
        private readonly Client.ODataTypeConverter _inner = new Client.ODataTypeConverter();

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(ODataObject).IsAssignableFrom(objectType) && _inner.CanConvert(objectType);
        }

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            return _inner.ReadJson(reader, objectType, existingValue, serializer);
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}

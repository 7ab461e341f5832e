using Newtonsoft.Json.Converters;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API
{
    public class RestApiV1Client
    {
        /// <summary>
        /// ContentLength comes from the UTF-8 byte count, not the character count, so multi-byte
        /// text is measured correctly; "é" is one character but two bytes.
        /// </summary>
        public static string PostRawSDKMessage(SFContext context, string api, string operation, Dictionary<string, string> parameters, string contentType, string postData)
        {
            byte[] data = Encoding.UTF8.GetBytes(postData);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(GetSDKURI(context, api, operation, parameters));
            req.Method = "POST";
            req.ContentType = contentType;
            req.ContentLength = data.Length;

            if (Libraries.StorageCenter.OnPremise.IsProxyConfigured())
            {
                req.Proxy = Libraries.StorageCenter.OnPremise.GetProxyObject();
            }

            // The body has to be written and its stream closed before GetResponse sends the
            // request.
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            string result;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                Stream responseStreamData = resp.GetResponseStream();
                var reader = new StreamReader(responseStreamData);
                result = reader.ReadToEnd();
            }
            return result;
        }
    
        /// <summary>
        /// The reply must be a JSON envelope with Error, ErrorMessage and Value, where T is the
        /// type of Value. A non-success HTTP status surfaces as a WebException from GetResponse
        /// before any parsing.
        /// </summary>
        public static T GetSDKResponse<T>(SFContext context, string api, string operation, Dictionary<string, string> parameters)
        {
            WebRequest req = WebRequest.Create(GetSDKURI(context, api, operation, parameters));
            req.Method = "GET";

            if (Libraries.StorageCenter.OnPremise.IsProxyConfigured())
            {
                req.Proxy = Libraries.StorageCenter.OnPremise.GetProxyObject();
            }

            string result;
            using (WebResponse resp = req.GetResponse())
            using (Stream responseStreamData = resp.GetResponseStream())
            using (var reader = new StreamReader(responseStreamData))
            {
                result = reader.ReadToEnd();
            }

            Newtonsoft.Json.JsonSerializerSettings settings = SafeJsonConverter.GetDefaultSettings();
            // This replaces any converters in the default settings. Dates in replies are 14
            // digits, year through seconds, read with the invariant culture.
            settings.Converters = new List<Newtonsoft.Json.JsonConverter>() {
                new IsoDateTimeConverter() { DateTimeFormat = "yyyyMMddHHmmss", Culture = CultureInfo.InvariantCulture }
            };

            MeldaRixApiResponse<T> response = SafeJsonConverter.Deserialize<MeldaRixApiResponse<T>>(result, settings);

            if (response.Error)
            {
                throw new SDKException("Error on " + api + "." + operation, response.ErrorMessage);
            }
            return response.Value;
        }

        private static string GetSDKURI(SFContext context, string api, string operation, Dictionary<string, string> parameters)
        {
            // fmt=json is always requested, so every reply can be parsed by GetSDKResponse.
            string uri = string.Format("https://{0}/rest/{1}.aspx?op={2}&fmt=json", context.Subdomain, api, operation);

            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                {
                    // Keys are added as given and only values are escaped, so {"id": "a b"}
                    // becomes "&id=a%20b".
                    uri += "&" + key + "=" + Uri.EscapeDataString(parameters[key]);
                }
            }

            // With an AuthId the URI is sent as is, without zone id, operation id or signature.
            if (context.AuthId != null)
            {
                uri += "&authid=" + context.AuthId;
            }
            else
            {
                // If the caller already passed zoneid or opid in parameters, they are not added a
                // second time.
                if (uri.IndexOf("&zoneid") < 0 && uri.IndexOf("?zoneid") < 0)
                {
                    uri += "&zoneid=" + context.ZoneId;
                }

                if (context.OperationId != null && uri.IndexOf("&opid") < 0 && uri.IndexOf("?opid=") < 0)
                {
                    uri += "&opid=" + context.OperationId;
                }

                // The hash covers the path and query built so far, so h must be the last thing
                // appended. It is escaped because Base64 can contain '+', '/' and '='.
                uri += "&h=" + Uri.EscapeDataString(context.Sign(uri));
            }

            return uri;
        }
    }
}

/*
 * Builds REST URLs for the storage service and sends GET or POST requests through them. Both
 * request methods get their URL from GetSDKURI, which checks the host with ValidateSdkHost and
 * appends escaped parameters. It then adds either the auth id, or the zone id, the operation id
 * and an HMAC signature from SFContext.Sign. GetSDKResponse parses the JSON envelope and throws on
 * an error flag, while PostRawSDKMessage returns the body text unparsed.
 */
using System;
using System.Net;
using System.Web;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Diagnostics.CodeAnalysis;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;

namespace FileCopyService.API
{
    /// <summary>
    /// Provides access to low level configuration of a Storage Center's FileSpace.
    /// </summary>
    public class SFObject
    {
        public static string PostRawSDKMessage(SFContext context, string api, string operation, Dictionary<string, string> parameters, string contentType, string postData)
        {
            // ContentLength must be the UTF-8 byte count, not the character count: "é" is one char
            // but two bytes.
            byte[] encodedPostData = System.Text.Encoding.UTF8.GetBytes(postData);
            var request = (HttpWebRequest)WebRequest.Create(SFObject.GetSDKURI(context, api, operation, parameters));
            request.Method = "POST";
            request.ContentType = contentType;
            request.ContentLength = encodedPostData.Length;

            // The proxy must be set before GetRequestStream opens the connection, because
            // HttpWebRequest rejects changes after that.
            if ( OnPremise.IsProxyConfigured() )
            {
                request.Proxy = OnPremise.GetProxyObject(true);
            }

            using (Stream dataStream = request.GetRequestStream())
            {
                dataStream.Write(encodedPostData, 0, encodedPostData.Length);
            }

            string rawResponse;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // The body is returned as plain text, with no JSON parsing or error-flag check as
                // GetSDKResponse does.
                rawResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return rawResponse;
        }

        public static T GetSDKResponse<T>(
            SFContext context,
            string api,
            string operation,
            Dictionary<string, string> parameters
            )
        {
            var request = WebRequest.Create(SFObject.GetSDKURI(context, api, operation, parameters));
            request.Method = "GET";

            if ( OnPremise.IsProxyConfigured() )
            {
                request.Proxy = OnPremise.GetProxyObject(true);
            }

            string rawResponse;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                rawResponse = reader.ReadToEnd();
            }

            // Response dates are parsed as 14-digit year-to-second strings in the invariant
            // culture, and this list replaces any converters the default settings had.
            JsonSerializerSettings jsonSettings = SafeJsonConverter.GetDefaultSettings();
            jsonSettings.Converters = new List<JsonConverter>()
            {
                new IsoDateTimeConverter()
                {
                    DateTimeFormat = "yyyyMMddHHmmss",
                    Culture = CultureInfo.InvariantCulture
                }
            };
            MeldaRixApiResponse<T> apiResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<T>>(rawResponse, jsonSettings);
            // A reply flagged as an error becomes an SDKException whose message starts with "Error
            // on file.getex:" followed by the server's message.
            if (apiResponse.Error)
            {
                throw new SDKException("Error on " + api + "." + operation, apiResponse.ErrorMessage);
            }

            return apiResponse.Value;
        }

        internal static string GetSDKURI(SFContext context, string api, string operation, Dictionary<string, string> parameters)
        {
            // The subdomain is validated before it is placed in the URL, so a bad host fails with
            // ArgumentException and no request is sent.
            ValidateSdkHost(context.Subdomain);
            string requestURL = String.Format("https://{0}/rest/{1}.aspx?op={2}&fmt=json", context.Subdomain, api, operation);
            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                {
                    // Values are escaped but keys are not, so id "a b" adds "&id=a%20b".
                    requestURL += "&" + key + "=" + Uri.EscapeDataString(parameters[key]);
                }
            }
            // An auth id replaces zone signing entirely. Without one, zoneid and opid are appended
            // only if the caller's parameters did not already supply them.
            if (context.AuthId != null)
            {
                requestURL += "&authid=" + Uri.EscapeDataString(context.AuthId);
            }
            else
            {
                if (requestURL.IndexOf("&zoneid") < 0 && requestURL.IndexOf("?zoneid") < 0)
                {
                    requestURL += "&zoneid=" + Uri.EscapeDataString(context.ZoneId ?? String.Empty);
                }
                if (context.OperationId != null && requestURL.IndexOf("&opid") < 0 && requestURL.IndexOf("?opid=") < 0)
                {
                    requestURL += "&opid=" + Uri.EscapeDataString(context.OperationId);
                }
                // The signature covers the URL built so far, so &h must come last. Sign hashes
                // only the path and query, not the host.
                requestURL += "&h=" + Uri.EscapeDataString(context.Sign(requestURL));
            }

            return requestURL;
        }

        private static void ValidateSdkHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentException("Invalid SDK host structure.");
            }

            foreach (var c in host)
            {
                // Characters that would start a port, path, user info, query or fragment are
                // rejected here, so "acme.meldarix.com:8443" fails.
                if (char.IsWhiteSpace(c) || char.IsControl(c) || ":/\\?#@".IndexOf(c) >= 0)
                {
                    throw new ArgumentException("Invalid SDK host structure.");
                }
            }

            if (Uri.CheckHostName(host) != UriHostNameType.Dns)
            {
                throw new ArgumentException("Invalid SDK host structure.");
            }

            Uri parsedHost;
            // Parsed back as an https URI, the host must come out unchanged, with the default
            // port, root path and no extra parts.
            if (!Uri.TryCreate("https://" + host, UriKind.Absolute, out parsedHost) ||
                !string.Equals(parsedHost.Host, host, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(parsedHost.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(parsedHost.UserInfo) ||
                !parsedHost.IsDefaultPort ||
                parsedHost.AbsolutePath != "/" ||
                !string.IsNullOrEmpty(parsedHost.Query) ||
                !string.IsNullOrEmpty(parsedHost.Fragment))
            {
                throw new ArgumentException("Invalid SDK host structure.");
            }
        }
    }
}

/*
 * Calls the service's REST SDK over the guarded transport in FileCopyRequestPolicy. GetSDKURI
 * builds the request URL for an allowed host and either adds an authid or signs the URL with the
 * zone secret. GetSDKResponse sends a GET, follows only redirects that stay within trusted domains
 * and unwraps the JSON envelope. PostRawSDKMessage sends a POST without following redirects and
 * returns the raw body.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

public class RestApiV1Client
{
        public static string PostRawSDKMessage(SFContext context, string api, string operation, Dictionary<string, string> parameters, string contentType, string postData)
        {
            byte[] postBytes = Encoding.UTF8.GetBytes(postData); // encode the POST data body

            // ContentLength matches the encoded bytes, the body is written once, and a non-2xx
            // answer throws.
            using var response = FileCopyRequestPolicy.GetSuccessResponse(new Uri(GetSDKURI(context, api, operation, parameters)), request =>
            {
                request.Method = "POST";
                request.ContentType = contentType;
                request.ContentLength = postBytes.Length;
            }, postStream =>
                postStream.Write(postBytes, 0, postBytes.Length)); // write encoded POST data out to the server
            using var reader = new StreamReader(response.GetResponseStream()!);
            return reader.ReadToEnd();
        }

        public static T GetSDKResponse<T>(SFContext context, string api, string operation, Dictionary<string, string> parameters)
        {
            string body;
            using (var response = FileCopyRequestPolicy.GetFollowingValidatedRedirects(new Uri(GetSDKURI(context, api, operation, parameters)), ValidateSdkRedirect))
            using (var reader = new StreamReader(response.GetResponseStream()!))
            {
                body = reader.ReadToEnd();
            }
            var jsonSettings = SafeJsonConverter.GetDefaultSettings();

            // Replaces any converters from the default settings. Dates are read as fourteen digits
            // (year, month, day, hour, minute, second) with no separators.
            jsonSettings.Converters = new List<JsonConverter>
            {
                new IsoDateTimeConverter { DateTimeFormat = "yyyyMMddHHmmss", Culture = CultureInfo.InvariantCulture }
            };

            var r = SafeJsonConverter.Deserialize<MeldaRixApiResponse<T>>(body, jsonSettings);
            // An envelope flagged Error becomes an SDKException carrying the service's code.
            if (r.Error)
            {
                throw new SDKException($"Error on {api}.{operation}", r.ErrorCode);
            }

            return r.Value;
        }

        internal static string GetSDKURI(SFContext context, string api, string operation, Dictionary<string, string>? parameters)
        {
            var trustedTlds = V6Config.Get<StorageCenterOptions>().GetTrustedTLDsList();
            // Subdomain must lie within a trusted domain from configuration; the normalized
            // lower-case host goes into the URL.
            string host = FileCopyRequestPolicy.ValidateSdkHost(context.Subdomain, trustedTlds);
            string result = string.Format("https://{0}/rest/{1}.aspx?op={2}&fmt=json", host, api, operation);

            if (parameters != null)
            {
                // Values are escaped, but keys are appended as given.
                foreach (string key in parameters.Keys)
                    result += "&" + key + "=" + Uri.EscapeDataString(parameters[key]);
            }

            // With an AuthId the URL is not signed, and the AuthId is appended unescaped.
            if (context.AuthId != null)
                result += "&authid=" + context.AuthId;
            else
            {
                // zoneid and opid are added only if a parameter hasn't already put them in.
                if (result.IndexOf("&zoneid") < 0 && result.IndexOf("?zoneid") < 0)
                    result += "&zoneid=" + context.ZoneId;
                if (context.OperationId != null && result.IndexOf("&opid") < 0 && result.IndexOf("?opid=") < 0)
                    result += "&opid=" + context.OperationId;

                result += "&h=" + Uri.EscapeDataString(context.Sign(result));
            }

            return result;
        }

        /// <summary>
        /// A redirect must pass the transfer URI rules and also land on a trusted domain.
        /// </summary>
        internal static Uri ValidateSdkRedirect(string location)
        {
            var uri = FileCopyRequestPolicy.ValidateTransferUri(location);
            FileCopyRequestPolicy.ValidateSdkHost(uri.Host, V6Config.Get<StorageCenterOptions>().GetTrustedTLDsList());
            return uri;
        }

}

// Stands in for the Documentum REST .NET client's HTTP client (Emc.Documentum.Rest.Sample.Http.Net.RawHttpClient):
// JSON GET/POST/DELETE against a Documentum REST services root with HTTP Basic credentials.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Emc.Documentum.Rest.Sample.Client;
using Emc.Documentum.Rest.Sample.Http;
using Emc.Documentum.Rest.Sample.Http.DataModel;
using Newtonsoft.Json;

namespace Emc.Documentum.Rest.Sample.Http.Net
{
    public class RawHttpClient
    {
        private readonly HttpClient _http;

        public RawHttpClient(string username, string password)
        {
            _http = new HttpClient();
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(RestJson.MediaType));
        }

        /// <summary>Reads the resource at <paramref name="url"/>; the result keeps this client for its own calls.</summary>
        public T Get<T>(string url, GenericOptions options)
        {
            using (var response = _http.GetAsync(Url(url, options)).Result)
            {
                return Read<T>(response);
            }
        }

        /// <summary>The raw bytes at <paramref name="url"/>, in a seekable stream.</summary>
        public Stream GetRaw(string url)
        {
            using (var response = _http.GetAsync(url).Result)
            {
                Check(response);
                return new MemoryStream(response.Content.ReadAsByteArrayAsync().Result);
            }
        }

        public T Post<T>(string url, object body, GenericOptions options)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body, RestJson.Settings), Encoding.UTF8, RestJson.MediaType);
            using (var response = _http.PostAsync(Url(url, options), content).Result)
            {
                return Read<T>(response);
            }
        }

        /// <summary>Posts a new object with its content as multipart/form-data (metadata part, then the content part).</summary>
        public T PostMultipart<T>(string url, object body, Stream data, string mimeType, GenericOptions options)
        {
            var content = new MultipartFormDataContent();
            content.Add(new StringContent(JsonConvert.SerializeObject(body, RestJson.Settings), Encoding.UTF8, RestJson.MediaType), "metadata");
            var binary = new StreamContent(data);
            binary.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            content.Add(binary, "binary", "content");
            using (var response = _http.PostAsync(Url(url, options), content).Result)
            {
                return Read<T>(response);
            }
        }

        /// <summary>Posts raw content with its media type.</summary>
        public T PostRaw<T>(string url, Stream data, string mimeType, GenericOptions options)
        {
            var binary = new StreamContent(data);
            binary.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            using (var response = _http.PostAsync(Url(url, options), binary).Result)
            {
                return Read<T>(response);
            }
        }

        public void Delete(string url, GenericOptions options)
        {
            using (var response = _http.DeleteAsync(Url(url, options)).Result)
            {
                Check(response);
            }
        }

        private T Read<T>(HttpResponseMessage response)
        {
            Check(response);
            var result = JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result, RestJson.Settings);
            (result as IClientBound)?.SetClient(this);
            return result;
        }

        private static void Check(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new RestErrorException(response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        private static string Url(string url, GenericOptions options)
        {
            var query = options?.ToQueryString();
            return string.IsNullOrEmpty(query) ? url : url + (url.Contains("?") ? "&" : "?") + query;
        }
    }

    /// <summary>Query parameters of a request (Documentum REST's URI parameters).</summary>
    public class GenericOptions
    {
        private readonly Dictionary<string, string> _query = new Dictionary<string, string>();

        public void SetQuery(string name, object value)
        {
            _query[name] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        protected virtual IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            return _query;
        }

        public string ToQueryString()
        {
            var parts = new List<string>();
            foreach (var pair in Parameters())
            {
                parts.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
            }
            return string.Join("&", parts);
        }
    }

    /// <summary>Options of a single-resource GET: <c>links</c>.</summary>
    public class SingleGetOptions : GenericOptions
    {
        public bool Links { get; set; } = true;

        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            foreach (var pair in base.Parameters())
            {
                yield return pair;
            }
            yield return new KeyValuePair<string, string>("links", Links ? "true" : "false");
        }
    }

    /// <summary>Options of a collection GET: <c>inline</c> (entries carry whole objects), <c>links</c>, <c>filter</c>.</summary>
    public class FeedGetOptions : SingleGetOptions
    {
        public bool Inline { get; set; }

        public string Filter { get; set; }

        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            foreach (var pair in base.Parameters())
            {
                yield return pair;
            }
            yield return new KeyValuePair<string, string>("inline", Inline ? "true" : "false");
            if (!string.IsNullOrEmpty(Filter))
            {
                yield return new KeyValuePair<string, string>("filter", Filter);
            }
        }
    }
}

// Stands in for the maker's API client SDK (MeldaRix.Api.Client): the client that sends the fluent requests
// to the API's base URL, signs them and parses the answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Executors;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Client
{
    /// <summary>Called when the API answers that the account lives on another domain.</summary>
    public delegate EventHandlerResponse ChangeDomainCallback(HttpRequestMessage requestMessage, Redirection redirect);

    /// <summary>What a change-domain handler decides about a redirection the API answered.</summary>
    public class EventHandlerResponse
    {
        /// <summary>This handler has no say; the next one is asked (and, if none decides, the answer is read as it is).</summary>
        public static readonly EventHandlerResponse Ignore = new EventHandlerResponse();

        /// <summary>The request fails: the client throws instead of following the redirection.</summary>
        public static readonly EventHandlerResponse Throw = new EventHandlerResponse();

        /// <summary>The client follows the redirection (the request is sent again to its Uri).</summary>
        public static EventHandlerResponse Redirect(Redirection redirection)
        {
            return new EventHandlerResponse { Redirection = redirection };
        }

        public Redirection Redirection { get; private set; }
    }

    public interface IMeldaRixClient
    {
        Uri BaseUri { get; set; }
        Configuration Configuration { get; set; }
        ICustomAuthentication CustomAuthentication { get; set; }
        ItemsEntity Items { get; }
        UsersEntity Users { get; }
        SharesEntity Shares { get; }
        ZonesEntity Zones { get; }
        FavoritesEntity Favorites { get; }
        FileLockEntity FileLock { get; }
        AccountsEntity Accounts { get; }
        DlpPoliciesEntity DlpPolicies { get; }
        ConnectorSSOEntity ConnectorSSO { get; }
        EventPipelineEntity EventPipeline { get; }
        void AddChangeDomainHandler(ChangeDomainCallback handler);
        void RegisterRequestExecutor(IRequestExecutor executor);
        FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream, FileUploaderConfig config = null, int? expirationDays = null);
        FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, FileStream stream, FileUploaderConfig config = null, int? fileExpirationDays = null);
    }

    public interface IInternalMeldaRixClient : IMeldaRixClient
    {
    }

    /// <summary>
    /// The HTTP side: one HttpClient per client (proxy and timeout from the configuration), every request
    /// signed by <see cref="CustomAuthentication"/>, JSON in and out.
    /// </summary>
    public class MeldaRixClient : IMeldaRixClient
    {
        private readonly List<ChangeDomainCallback> _changeDomainHandlers = new List<ChangeDomainCallback>();
        private IRequestExecutor _executor = RequestExecutorFactory.GetRequestExecutor();
        private HttpClient _httpClient;

        public MeldaRixClient(string baseUri, Configuration configuration = null)
        {
            BaseUri = new Uri(baseUri.TrimEnd('/') + "/");
            Configuration = configuration ?? Configuration.Default();
            Items = new ItemsEntity(this);
            Users = new UsersEntity(this);
            Shares = new SharesEntity(this);
            Zones = new ZonesEntity(this);
            Favorites = new FavoritesEntity(this);
            FileLock = new FileLockEntity(this);
            Accounts = new AccountsEntity(this);
            DlpPolicies = new DlpPoliciesEntity(this);
            ConnectorSSO = new ConnectorSSOEntity(this);
            EventPipeline = new EventPipelineEntity(this);
        }

        public ItemsEntity Items { get; }
        public UsersEntity Users { get; }
        public SharesEntity Shares { get; }
        public ZonesEntity Zones { get; }
        public FavoritesEntity Favorites { get; }
        public FileLockEntity FileLock { get; }
        public AccountsEntity Accounts { get; }
        public DlpPoliciesEntity DlpPolicies { get; }
        public ConnectorSSOEntity ConnectorSSO { get; }
        public EventPipelineEntity EventPipeline { get; }

        public Uri BaseUri { get; set; }

        public Configuration Configuration { get; set; }

        public ICustomAuthentication CustomAuthentication { get; set; }

        public void AddChangeDomainHandler(ChangeDomainCallback handler)
        {
            _changeDomainHandlers.Add(handler);
        }

        public void RegisterRequestExecutor(IRequestExecutor executor)
        {
            _executor = executor ?? RequestExecutorFactory.GetRequestExecutor();
        }

        public FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream, FileUploaderConfig config = null, int? expirationDays = null)
        {
            return new FileUploader(this, uploadSpecificationRequest, stream, config, expirationDays);
        }

        public FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, FileStream stream, FileUploaderConfig config = null, int? fileExpirationDays = null)
        {
            return new FileUploader(this, uploadSpecificationRequest, stream, config, fileExpirationDays);
        }

        /// <summary>An address under the API root, e.g. "Items(id)".</summary>
        internal Uri Entity(string relative)
        {
            return new Uri(BaseUri, relative);
        }

        private HttpClient HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    var handler = new HttpClientHandler { AllowAutoRedirect = false };
                    // Neither .NET's nor Mono's handler goes through ServicePointManager: a process-wide
                    // ServicePointManager.ServerCertificateValidationCallback decides about the server's
                    // certificate when one is set; otherwise the usual validation applies.
                    handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    {
#pragma warning disable SYSLIB0014
                        var check = ServicePointManager.ServerCertificateValidationCallback;
#pragma warning restore SYSLIB0014
                        return check != null ? check(message, certificate, chain, errors) : errors == System.Net.Security.SslPolicyErrors.None;
                    };
                    if (Configuration.ProxyConfiguration != null)
                    {
                        handler.Proxy = Configuration.ProxyConfiguration;
                        handler.UseProxy = true;
                    }
                    _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(Configuration.HttpTimeout > 0 ? Configuration.HttpTimeout : 100000) };
                }
                return _httpClient;
            }
        }

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new ODataTypeConverter(), new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        /// <summary>
        /// Sends a query and parses its answer; an error status becomes an ODataException. An answer that
        /// is a Redirection (the account lives on another domain) goes to the change-domain handlers in
        /// the order they were added: the first that does not answer Ignore decides whether the request
        /// fails (Throw) or is sent again to the redirection's Uri (Redirect).
        /// </summary>
        internal async Task<T> SendAsync<T>(Query<T> query, CancellationToken token) where T : class
        {
            Uri uri = query.BuildUri();
            for (int hop = 0; ; hop++)
            {
                HttpContent content = null;
                if (query.Body is Stream bodyStream)
                {
                    content = new StreamContent(bodyStream);
                }
                else if (query.Body != null)
                {
                    content = new StringContent(JsonConvert.SerializeObject(query.Body, JsonSettings), Encoding.UTF8, "application/json");
                }

                HttpResponseMessage response = await SendRawAsync(query.Method, uri, content, query.Headers, typeof(T) == typeof(Stream), token).ConfigureAwait(false);
                if (typeof(T) == typeof(Stream))
                {
                    return (T)(object)await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                }

                using (response)
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        return null;
                    }
                    Redirection redirection = typeof(T).IsAssignableFrom(typeof(Redirection)) ? null : ReadRedirection(body);
                    if (redirection != null && _changeDomainHandlers.Count > 0)
                    {
                        EventHandlerResponse decision = _changeDomainHandlers.Select(h => h(response.RequestMessage, redirection) ?? EventHandlerResponse.Ignore)
                            .FirstOrDefault(d => d != EventHandlerResponse.Ignore);
                        if (decision == EventHandlerResponse.Throw || (decision != null && hop >= 5))
                        {
                            throw new ODataException(HttpStatusCode.Forbidden, "The request was redirected to " + redirection.Uri + ", which the client does not follow.");
                        }
                        if (decision?.Redirection?.Uri != null)
                        {
                            uri = decision.Redirection.Uri;
                            continue;
                        }
                    }
                    if (typeof(T) == typeof(object))
                    {
                        return null;
                    }
                    if (typeof(T) == typeof(string))
                    {
                        return (T)(object)body;
                    }
                    return JsonConvert.DeserializeObject<T>(body, JsonSettings);
                }
            }
        }

        /// <summary>The answer as a Redirection when its "odata.type" names one; null otherwise.</summary>
        private static Redirection ReadRedirection(string body)
        {
            try
            {
                JObject json = JObject.Parse(body);
                string type = (string)json["odata.type"];
                return type != null && type.EndsWith(".Redirection", StringComparison.Ordinal) ? json.ToObject<Redirection>(JsonSerializer.Create(JsonSettings)) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Signs and sends one request; follows redirects itself (so each hop is signed) and throws an
        /// ODataException for an error status.
        /// </summary>
        internal async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, Uri uri, HttpContent content, IDictionary<string, string> headers, bool streamAnswer, CancellationToken token)
        {
            for (int hop = 0; ; hop++)
            {
                var request = new HttpRequestMessage(method, uri) { Content = content };
                request.Headers.Accept.ParseAdd("application/json");
                request.Headers.TryAddWithoutValidation("X-Http-Method-Override", method.Method);
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> h in headers)
                    {
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                // Only the API itself is signed; a redirect to another host (e.g. a storage center's
                // download link) already carries its own signature and is followed as it is.
                if (CustomAuthentication != null && Uri.Compare(uri, BaseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    request = CustomAuthentication.SignBeforeSending(request);
                }

                Configuration.Logger.Log(LogLevel.Debug, method + " " + (Configuration.LogPersonalInformation ? request.RequestUri.ToString() : request.RequestUri.GetLeftPart(UriPartial.Path)));
                HttpResponseMessage response = await _executor.SendAsync(HttpClient, request, streamAnswer ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400 && response.Headers.Location != null && hop < 5)
                {
                    uri = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(uri, response.Headers.Location);
                    response.Dispose();
                    if (method != HttpMethod.Get)
                    {
                        method = HttpMethod.Get;
                        content = null;
                    }
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    string body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    response.Dispose();
                    ODataException ex = ParseError(response.StatusCode, body);
                    Configuration.Logger.Log(LogLevel.Error, ex.Message, ex);
                    throw ex;
                }
                return response;
            }
        }

        /// <summary>Reads {"code":..,"message":{"lang":..,"value":..}} (also wrapped in "odata.error").</summary>
        internal static ODataException ParseError(HttpStatusCode status, string body)
        {
            var message = new ODataExceptionMessage { Message = string.IsNullOrEmpty(body) ? status.ToString() : body, Language = "en-US" };
            try
            {
                JObject error = JObject.Parse(body);
                JToken inner = error["odata.error"] ?? error["error"] ?? error;
                JToken msg = inner["message"];
                if (msg != null)
                {
                    message.Message = msg.Type == JTokenType.Object ? (string)msg["value"] : (string)msg;
                    if (msg.Type == JTokenType.Object && msg["lang"] != null)
                    {
                        message.Language = (string)msg["lang"];
                    }
                }
            }
            catch (JsonException)
            {
            }
            return new ODataException(status, message, body);
        }
    }

    /// <summary>The client with every entity of the API.</summary>
    public class InternalMeldaRixClient : MeldaRixClient, IInternalMeldaRixClient
    {
        public InternalMeldaRixClient(string baseUri, Configuration configuration = null) : base(baseUri, configuration)
        {
        }

    }
}

// Stands in for the Documentum REST .NET client's error and JSON plumbing (Emc.Documentum.Rest.Sample.Http,
// Emc.Documentum.Rest.Sample.Client): the error a failed request throws and the JSON settings of every request.
using System;
using System.Net;
using Emc.Documentum.Rest.Sample.Http.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Emc.Documentum.Rest.Sample.Http
{
    /// <summary>A request the REST services answered with an error status.</summary>
    public class RestErrorException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public RestErrorException(HttpStatusCode statusCode, string body)
            : base(string.Format("Documentum REST error {0}: {1}", (int)statusCode, body))
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>A resource that makes further calls through the client that read it.</summary>
    public interface IClientBound
    {
        void SetClient(RawHttpClient client);
    }
}

namespace Emc.Documentum.Rest.Sample.Client
{
    /// <summary>The JSON form of the REST services: snake/kebab names as written, lower-case keys.</summary>
    public static class RestJson
    {
        public const string MediaType = "application/vnd.emc.documentum+json";

        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } },
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            // Property values stay as the services wrote them (dates are strings).
            DateParseHandling = DateParseHandling.None,
        };
    }
}

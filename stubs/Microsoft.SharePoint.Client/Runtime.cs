// Stands in for SharePoint's client object model runtime (Microsoft.SharePoint.Client.Runtime): the client context,
// client objects, Load/ExecuteQuery batching and the client exceptions. Requests go over HTTP to the SharePoint
// stand-in (stubs/SharePointStandIn) at <web url>/_vti_bin/standin/<op>; queued changes are sent in order by
// ExecuteQuery, then every loaded object is read again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Action> pending = new List<Action>();
        private readonly List<ClientObject> loads = new List<ClientObject>();

        public ClientRuntimeContext(string webFullUrl)
        {
            if (string.IsNullOrEmpty(webFullUrl))
            {
                throw new ArgumentNullException(nameof(webFullUrl));
            }
            Url = webFullUrl.TrimEnd('/');
        }

        public string Url { get; }

        public ICredentials Credentials { get; set; }

        /// <summary>The server's version, from the MicrosoftSharePointTeamServices header of its last answer.</summary>
        public Version ServerVersion { get; private set; }

        public int RequestTimeout { get; set; } = 180000;

        /// <summary>
        /// The retrievals are ignored in this stub, unlike SharePoint, which loads only the listed
        /// properties; here the whole object is read again on ExecuteQuery.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null)
            {
                throw new ArgumentNullException(nameof(clientObject));
            }
            loads.Add(clientObject);
        }

        public virtual void ExecuteQuery()
        {
            var actions = pending.ToArray();
            var objects = loads.ToArray();
            pending.Clear();
            loads.Clear();
            foreach (var action in actions)
            {
                action();
            }
            foreach (var clientObject in objects)
            {
                clientObject.Refresh();
            }
        }

        internal void AddQuery(Action action)
        {
            pending.Add(action);
        }

        /// <summary>A call to the stand-in's operation <paramref name="op"/> on this context's web.</summary>
        internal JToken Call(string method, string op, IDictionary<string, string> query, JToken body = null)
        {
            var uri = new StringBuilder(Url).Append("/_vti_bin/standin/").Append(op);
            char sep = '?';
            if (query != null)
            {
                foreach (var pair in query)
                {
                    uri.Append(sep).Append(pair.Key).Append('=').Append(Uri.EscapeDataString(pair.Value ?? string.Empty));
                    sep = '&';
                }
            }
            byte[] content = body == null ? null : Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            var text = Encoding.UTF8.GetString(Send(method, uri.ToString(), content, "application/json"));
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>One HTTP request with this context's credentials; an error answer becomes the client's exceptions.</summary>
        internal byte[] Send(string method, string url, byte[] content, string contentType, Stream output = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = RequestTimeout;
            request.Credentials = Credentials ?? CredentialCache.DefaultCredentials;
            if (content != null)
            {
                request.ContentType = contentType;
                request.ContentLength = content.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    if (Version.TryParse(response.Headers["MicrosoftSharePointTeamServices"], out var version))
                    {
                        ServerVersion = version;
                    }
                    var buffer = output ?? new MemoryStream();
                    stream.CopyTo(buffer);
                    return output == null ? ((MemoryStream)buffer).ToArray() : null;
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse error)
            {
                string message;
                using (var reader = new StreamReader(error.GetResponseStream()))
                {
                    message = reader.ReadToEnd();
                }
                if (error.StatusCode == HttpStatusCode.NotFound && url.Contains("/_vti_bin/standin/web"))
                {
                    // No web at this address: the client's own request error, as SharePoint answers a URL that is no site.
                    throw new ClientRequestException("Cannot contact site at the specified URL " + Url + ".");
                }
                if (error.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new WebException("The remote server returned an error: (401) Unauthorized.", e, e.Status, e.Response);
                }
                throw new ServerException(string.IsNullOrEmpty(message) ? error.StatusDescription : message, (int)error.StatusCode);
            }
        }

        public void Dispose()
        {
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        private Web web;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        public Web Web => web ?? (web = new Web(this));
    }

    /// <summary>An object of the site as the stand-in reports it (a JSON object), read again on each ExecuteQuery that loads it.</summary>
    public abstract class ClientObject
    {
        internal JObject Data;

        protected ClientObject(ClientRuntimeContext context)
        {
            Context = context;
        }

        public ClientRuntimeContext Context { get; }

        public bool IsPropertyAvailable(string propertyName)
        {
            return Data != null && Data[ToKey(propertyName)] != null;
        }

        internal abstract void Refresh();

        internal T Get<T>(string propertyName)
        {
            if (Data == null || Data[ToKey(propertyName)] == null)
            {
                throw new PropertyOrFieldNotInitializedException();
            }
            return Data[ToKey(propertyName)].ToObject<T>();
        }

        private static string ToKey(string propertyName)
        {
            return char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
        }
    }

    public class ClientException : Exception
    {
        public ClientException(string message) : base(message)
        {
        }
    }

    public class ClientRequestException : ClientException
    {
        public ClientRequestException(string message) : base(message)
        {
        }
    }

    public class PropertyOrFieldNotInitializedException : ClientRequestException
    {
        public PropertyOrFieldNotInitializedException()
            : base("The property or field has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message, int serverErrorCode) : base(message)
        {
            ServerErrorCode = serverErrorCode;
        }

        public int ServerErrorCode { get; }
    }
}

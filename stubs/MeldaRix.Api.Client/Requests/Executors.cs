// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Requests.Executors): what sends the HTTP requests.
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Api.Client.Requests.Executors
{
    public interface IRequestExecutor
    {
        HttpResponseMessage Send(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
        Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    }

    /// <summary>Sends the request with the given HttpClient as it is.</summary>
    public class DefaultRequestExecutor : IRequestExecutor
    {
        public HttpResponseMessage Send(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return client.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return client.SendAsync(request, completionOption, cancellationToken);
        }
    }

    public static class RequestExecutorFactory
    {
        private static IRequestExecutor _executor = new DefaultRequestExecutor();

        public static IRequestExecutor GetRequestExecutor()
        {
            return _executor;
        }
    }
}

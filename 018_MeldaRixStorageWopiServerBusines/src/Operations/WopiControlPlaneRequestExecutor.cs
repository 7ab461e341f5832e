/*
 * Wraps another SDK request executor and refuses any redirect status. Both the synchronous and the
 * asynchronous send pass straight through to the inner executor, then the response goes through
 * the same status check.
 */
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Executors;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;

internal sealed class WopiControlPlaneRequestExecutor : IRequestExecutor
{
    private readonly IRequestExecutor _inner;

    public WopiControlPlaneRequestExecutor(IRequestExecutor inner)
    {
        _inner = inner;
    }

    public HttpResponseMessage Send(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        return RejectRedirect(_inner.Send(client, request, completionOption, cancellationToken));
    }

    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        // ConfigureAwait(false) lets the check run without returning to the captured context.
        return RejectRedirect(await _inner.SendAsync(client, request, completionOption, cancellationToken).ConfigureAwait(false));
    }

    private static HttpResponseMessage RejectRedirect(HttpResponseMessage response)
    {
        // Matches every 3xx code, such as 302 or 307. The response is disposed before the throw so
        // its content is released. Callers get an HttpRequestException instead of a redirect
        // response.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            response.Dispose();
            throw new HttpRequestException("MeldaRix SDK redirect rejected");
        }

        return response;
    }
}

using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace MeldaRix.StorageCenter.Web.Shared.Authentication
{
    /// <summary>
    /// A threaded upload's grant: the Windows identity that started the upload, carried to the
    /// chunk and finish requests. Current is the grant of the upload work running on this flow.
    /// </summary>
    public sealed partial class ThreadedUploadGrant
    {
        /// <summary>Query parameter that carries the grant token on chunk and finish URLs.</summary>
        private const string TokenParameter = "ut";

        private static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);
        private static readonly AsyncLocal<ThreadedUploadGrant> current = new AsyncLocal<ThreadedUploadGrant>();
        private static readonly ConcurrentDictionary<string, ThreadedUploadGrant> grants =
            new ConcurrentDictionary<string, ThreadedUploadGrant>(StringComparer.Ordinal);

        private readonly object _sync = new object();
        private int _activeChunks;
        private bool _finishing;
        private bool _finished;
        private string _finishResponse;

        public static ThreadedUploadGrant Current => current.Value;

        public WindowsIdentity Identity { get; private set; }

        /// <summary>SID of the identity that started the upload.</summary>
        public string OwnerSid { get; private set; }

        private string UploadId { get; set; }

        private string AuthId { get; set; }

        private DateTime ExpiresUtc { get; set; }

        public static bool IsAuthenticated(WindowsIdentity identity)
        {
            return identity != null && identity.IsAuthenticated;
        }

        public static bool HasToken(Uri requestUri)
        {
            return !string.IsNullOrEmpty(GetQueryValue(requestUri, TokenParameter));
        }

        public static bool TryAuthorize(Uri requestUri, bool finish, WindowsIdentity identity, string authId, out ThreadedUploadGrant grant)
        {
            return Authorize(requestUri, finish, identity, authId, out grant) == ThreadedUploadAuthorization.Authorized;
        }

        /// <summary>
        /// The first request of an upload that carries a token ("ut") and comes from a signed-in
        /// Windows identity with a session cookie opens the grant: the token is then tied to that
        /// identity, the cookie and the upload id. Later requests with the token must be for the
        /// same upload; a signed-in caller must be the grant's owner, any other caller must present
        /// the cookie the grant was opened with. Once the finish has run, only finish requests
        /// (answered as duplicates) pass.
        /// </summary>
        public static ThreadedUploadAuthorization Authorize(Uri requestUri, bool finish, WindowsIdentity identity, string authId, out ThreadedUploadGrant grant)
        {
            grant = null;
            var token = GetQueryValue(requestUri, TokenParameter);
            if (string.IsNullOrEmpty(token))
                return ThreadedUploadAuthorization.Missing;

            if (!grants.TryGetValue(token, out var found))
            {
                var uploadId = GetQueryValue(requestUri, "uploadid");
                if (!IsAuthenticated(identity) || identity.User == null || string.IsNullOrEmpty(authId) || string.IsNullOrEmpty(uploadId))
                    return ThreadedUploadAuthorization.Missing;

                // The identity is copied from the request's token: the request's own identity is
                // disposed when that request ends, while the grant serves the later ones.
                found = grants.GetOrAdd(token, _ => new ThreadedUploadGrant
                {
                    Identity = new WindowsIdentity(identity.Token),
                    OwnerSid = identity.User.Value,
                    AuthId = authId,
                    UploadId = uploadId,
                    ExpiresUtc = DateTime.UtcNow.Add(Lifetime)
                });
            }

            if (found.ExpiresUtc <= DateTime.UtcNow)
            {
                grants.TryRemove(token, out _);
                return ThreadedUploadAuthorization.Missing;
            }

            if (!string.Equals(GetQueryValue(requestUri, "uploadid"), found.UploadId, StringComparison.Ordinal))
                return ThreadedUploadAuthorization.Unavailable;

            if (IsAuthenticated(identity))
            {
                if (!string.Equals(identity.User?.Value, found.OwnerSid, StringComparison.OrdinalIgnoreCase))
                    return ThreadedUploadAuthorization.Unavailable;
            }
            else if (string.IsNullOrEmpty(authId) || !string.Equals(authId, found.AuthId, StringComparison.Ordinal))
            {
                return ThreadedUploadAuthorization.Unavailable;
            }

            lock (found._sync)
            {
                if (found._finished && !finish)
                    return ThreadedUploadAuthorization.Unavailable;
            }

            grant = found;
            return ThreadedUploadAuthorization.Authorized;
        }

        /// <summary>
        /// Runs one chunk or finish request of the upload with this grant as Current. Chunks run
        /// side by side; a finish runs alone, so a finish that meets running chunks, or a chunk that
        /// meets a running finish, gets deferredResponse (the client retries). After the finish has
        /// run, a request gets duplicateResponse with the finish's response text (null for chunks).
        /// A finish that throws may be retried.
        /// </summary>
        public async Task<T> RunAsync<T>(bool isFinish, Func<Task<T>> successResponse, Func<T> deferredResponse, Func<string, T> duplicateResponse)
        {
            bool duplicate = false, deferred = false;
            string finishResponse = null;
            lock (_sync)
            {
                if (_finished)
                {
                    duplicate = true;
                    finishResponse = _finishResponse;
                }
                else if (isFinish)
                {
                    if (_finishing || _activeChunks > 0)
                        deferred = true;
                    else
                        _finishing = true;
                }
                else if (_finishing)
                {
                    deferred = true;
                }
                else
                {
                    _activeChunks++;
                }
            }

            if (duplicate)
                return duplicateResponse(isFinish ? finishResponse : null);
            if (deferred)
                return deferredResponse();

            var previous = current.Value;
            current.Value = this;
            try
            {
                var result = await successResponse();
                if (isFinish)
                {
                    var text = await ReadResponseText(result);
                    lock (_sync)
                    {
                        _finishResponse = text;
                        _finished = true;
                    }
                }
                return result;
            }
            finally
            {
                current.Value = previous;
                lock (_sync)
                {
                    if (isFinish)
                        _finishing = false;
                    else
                        _activeChunks--;
                }
            }
        }

        private static async Task<string> ReadResponseText(object response)
        {
            if (response is System.Net.Http.HttpResponseMessage message)
                return message.Content == null ? null : await message.Content.ReadAsStringAsync();
#if !NETFRAMEWORK
            if (response is Microsoft.AspNetCore.Http.HttpResults.ContentHttpResult content)
                return content.ResponseContent;
#endif
            return null;
        }

        private static string GetQueryValue(Uri requestUri, string name)
        {
            if (requestUri == null || !requestUri.IsAbsoluteUri || string.IsNullOrEmpty(requestUri.Query))
                return null;
            return HttpUtility.ParseQueryString(requestUri.Query)[name];
        }
    }
}

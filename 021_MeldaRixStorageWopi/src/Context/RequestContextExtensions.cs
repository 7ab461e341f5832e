using System.Linq;
using System.Net.Http;
using System.Web;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;

namespace MeldaRix.Storage.Wopi.Context
{
    /// <summary>
    /// The user the hosting server authenticated for the request (IIS authentication); its name is the user id.
    /// </summary>
    public class AuthenticatedUser
    {
        public string UserId { get; set; }
    }

    /// <summary>
    /// Request helpers the container and ecosystem endpoints use.
    /// </summary>
    public static class RequestContextExtensions
    {
        /// <summary>
        /// True when the request carries a non-empty X-WOPI-Override header (its first value is given back).
        /// </summary>
        public static bool TryGetXWopiOverride(this HttpRequestMessage request, out string wopiOverride)
        {
            wopiOverride = request.Headers.TryGetValues("X-WOPI-Override", out var values) ? values.FirstOrDefault() : null;
            return !string.IsNullOrWhiteSpace(wopiOverride);
        }

        /// <summary>
        /// Sets the id of the item the operation acts on.
        /// </summary>
        public static IOperationContext WithId(this IOperationContext context, string id)
        {
            return context.WithItemId(id);
        }

        public static AuthenticatedUser GetAuthenticatedUser(this HttpContext httpContext)
        {
            return new AuthenticatedUser { UserId = httpContext.User?.Identity?.Name };
        }
    }
}

using Microsoft.AspNetCore.Http;
using MeldaRix.StorageCenter.Wopi.Context;

namespace MeldaRix.StorageCenter.Wopi.Security
{
    /// <summary>
    /// Validates requests from OOS using the X-WOPI-Proof request header
    /// </summary>
    public interface IProofKeyValidator
    {
        /// <summary>
        /// Validates the signature in an HTTP request.
        /// </summary>
        bool Validate(HttpRequest request, WopiActionState actionState);
    }
}

/*
 * Defines deciding whether a request passes proof key validation, given its action state.
 */
using Microsoft.AspNetCore.Http;
using MeldaRix.StorageCenter.Wopi.Context;

namespace MeldaRix.StorageCenter.Wopi.Security
{
    public interface IProofKeyValidator
    {
        bool Validate(HttpRequest request, WopiActionState actionState);
    }
}

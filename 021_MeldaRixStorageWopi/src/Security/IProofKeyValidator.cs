/*
 * Decides whether an HTTP request passes proof-key checks, given its already built action state.
 */
using System.Net.Http;
using MeldaRix.Storage.Wopi.Context;

namespace MeldaRix.Storage.Wopi.Security
{
    public interface IProofKeyValidator
    {
        bool Validate(
            HttpRequestMessage request,
            WopiActionState actionState);
    }
}

/*
 * Lets callers add an outgoing cookie described by an ICookieWrapper.
 */
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface ICurrentResponseCookieWrapper
    {
        void Set(ICookieWrapper cookie);
    }
}

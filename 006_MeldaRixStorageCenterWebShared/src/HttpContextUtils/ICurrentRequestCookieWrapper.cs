/*
 * Gives read-only access to incoming cookies: one value looked up by name, and the list of cookie
 * names.
 */
using System.Collections.Generic;
using System.Web;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface ICurrentRequestCookieWrapper
    {
        string this[string key] { get; }
        IEnumerable<string> AllKeys { get; }
    }
}

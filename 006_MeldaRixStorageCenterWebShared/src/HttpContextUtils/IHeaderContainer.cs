/*
 * Read-only view of headers: one value looked up by name, and all header names.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Web;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface IHeaderContainer
    {
        string this[string key] { get; }
        ICollection<string> AllKeys { get; }
    }
}

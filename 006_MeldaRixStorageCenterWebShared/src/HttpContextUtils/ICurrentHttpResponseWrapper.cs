/*
 * Exposes the current HTTP response through one interface: status code, content type, headers and
 * cookies. The body is written through Write or OutputStream, and output is controlled with Flush,
 * End, Redirect and DisableBuffering.
 */
using Microsoft.AspNetCore.Http;
using System.IO;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface ICurrentHttpResponseWrapper
    {
        bool Started { get; }
        string ContentType { get; set; }
        void Clear();
        void Write(string s);
        void End();
        ICurrentResponseCookieWrapper Cookies { get; }
        IHeaderContainer Headers { get; }
        int StatusCode { get; set; }
        void ClearHeaders();
        void AppendHeader(string key, string value);
        void DisableBuffering();
        bool IsClientConnected { get; }
        Stream OutputStream { get; }
        void Flush();
        void Redirect(string location);
    }
}

/*
 * Exposes the current response through a synchronous, classic response-style interface, resolving
 * HttpContextWrapper.Current on every call. Async framework calls such as WriteAsync and
 * CompleteAsync go through ExecuteSync so that callers get plain void methods. Headers and cookies
 * are reached through container objects that also resolve the current response.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using MeldaRix.Libraries.Common.Extensions;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class CurrentHttpResponseWrapper : ICurrentHttpResponseWrapper
    {
        public bool Started => CurrentHttpResponse.HasStarted;
        public string ContentType { get => CurrentHttpResponse.ContentType; set => CurrentHttpResponse.ContentType = value; }

        public void Clear()
        {
            CurrentHttpResponse.Clear();
        }

        public void Write(string s)
        {
            CurrentHttpResponse.WriteAsync(s).ExecuteSync();
        }

        public void End()
        {
            CurrentHttpResponse.CompleteAsync().ExecuteSync();
        }

        /// <summary>
        /// Reads return 0 when no response is available.
        /// </summary>
        public int StatusCode { get => CurrentHttpResponse?.StatusCode ?? 0; set => CurrentHttpResponse.StatusCode = value; }

        public void ClearHeaders()
        {
            CurrentHttpResponse?.Headers.Clear();
        }

        public void AppendHeader(string key, string value)
        {
            CurrentHttpResponse?.Headers.Append(key, value);
        }

        public void DisableBuffering()
        {
            // Turns off response buffering through the body feature, so written data is sent as it
            // is produced instead of being held back.
            HttpContextWrapper.Current.Features.Get<IHttpResponseBodyFeature>().DisableBuffering();
        }
        
        public bool IsClientConnected
        {
            // True until the request's abort token is cancelled, which the server does when the
            // client disconnects.
            get { return HttpContextWrapper.Current.RequestAborted.IsCancellationRequested == false; }
        }

        public Stream OutputStream
        {
            get { return CurrentHttpResponse.Body; }
        }

        public void Flush()
        {
            CurrentHttpResponse.Body.Flush();
        }

        public void Redirect(string location)
        {
            CurrentHttpResponse.Redirect(location);
        }

        private static HttpResponse CurrentHttpResponse => HttpContextWrapper.Current.Response;

        public IHeaderContainer Headers { get; } = new ResponseHeaderContainer();
        public ICurrentResponseCookieWrapper Cookies { get; } = new CurrentResponseCookieWrapper();
    }
}

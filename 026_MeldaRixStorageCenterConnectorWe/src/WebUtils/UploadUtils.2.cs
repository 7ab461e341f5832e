/*
 * Collects the current request's form fields and query-string values into one new collection,
 * leaving the request's own collections untouched, and drops the zsigz entry.
 */
using System.Collections.Specialized;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils
{
    public class UploadUtils : IUploadUtils
    {
        private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();
        
        public NameValueCollection GetUploadParamsFromCurrentHttpContext()
        {
            return GetUploadParams(_httpContext.Request.Form, _httpContext.Request.QueryString);
        }
        
        private static NameValueCollection GetUploadParams(NameValueCollection formKeys, NameValueCollection queryString)
        {
            var data = new NameValueCollection();
            foreach (var key in formKeys)
            {
                var kString = key as string;
                data.Set(kString, formKeys[kString]);
            }
            // Set replaces existing values, so a key in both sources keeps the query-string value:
            // form a=1 with query a=2 yields a=2.
            foreach (var key in queryString)
            {
                var kString = key as string;
                data.Set(kString, queryString[kString]);
            }

            data.Remove("zsigz"); // This is where we strip the auth info...
            return data;
        }
    }
}

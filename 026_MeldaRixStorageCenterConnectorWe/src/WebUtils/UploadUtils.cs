/*
 * Merges the current request's form fields and query string into one new collection of upload
 * parameters, then removes the "zsigz" entry.
 */
using System.Collections.Specialized;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils;

public class UploadUtils: IUploadUtils
{
    private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

    public NameValueCollection GetUploadParamsFromCurrentHttpContext()
    {
        return GetUploadParams(_httpContext.Request.Form, _httpContext.Request.QueryString);
    }

    private static NameValueCollection GetUploadParams(NameValueCollection formKeys, NameValueCollection queryString)
    {
        NameValueCollection nvcUploadInfo = new NameValueCollection();

        foreach (var key in formKeys)
        {
            nvcUploadInfo.Set((string)key, formKeys[(string)key]);
        }

        // Query-string values are set after the form values, so a key present in both keeps the
        // query-string value; for example, form a=1 and query a=2 give a=2.
        foreach (var key in queryString)
        {
            nvcUploadInfo.Set((string)key, queryString[(string)key]);
        }

        nvcUploadInfo.Remove("zsigz");

        return nvcUploadInfo;
    }

}

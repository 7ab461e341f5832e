using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// Helpers of the upload pages and handlers around the upload control: the upload's parameters and the removal of
    /// its temporary folder.
    /// </summary>
    public static class NeatUploadUtils
    {
        /// <summary>
        /// The upload's parameters: the query string, then the posted form values (a form value wins).
        /// </summary>
        public static NameValueCollection GetUploadParams(HttpContext context)
        {
            var values = new NameValueCollection(context.Request.QueryString);
            foreach (string key in context.Request.Form.AllKeys)
            {
                if (key != null)
                {
                    values[key] = context.Request.Form[key];
                }
            }
            return values;
        }

        /// <summary>
        /// Removes a temporary folder with everything in it; a folder already gone or still in use is left alone.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

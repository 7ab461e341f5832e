/*
 * CSS class and HTML attribute names used when rendering form fields, plus session, query-string,
 * status and operation keys.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    public class ViewConstants
    {
        public const string ReadOnlyClass = "text-bg-light";
        public const string DisableAttribute = "disabled";
        public const string CheckedAttribute = "checked";
    }

    /// <summary>
    /// These keys and status codes are matched as exact strings, so the code that writes a value
    /// and the code that reads it must use the same constant.
    /// </summary>
    public static class Constants {

        public const string AuthSessionAttribute = "Authenticated";
        public const string CallerPageQSKey = "callerpage";
        public const string ErrorStatusCode = "zoneerror";
        public const string SuccessStatusCode = "zoneok";
        public const string WarningStatusCode = "zonewarn";
        public const string ConfigProxyOperation = "Configure_Proxy";

        public const string AuthID = "AuthID";
    }
}

/*
 * Shared string keys and codes: a session attribute name, a query-string key for the caller page,
 * three zone status codes, a proxy operation name and an ID key.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    public static class Constants
    {
        public const string AuthSessionAttribute = "Authenticated";
        public const string CallerPageQSKey = "callerpage";
        public const string ErrorStatusCode = "zoneerror";
        public const string SuccessStatusCode = "zoneok";
        public const string WarningStatusCode = "zonewarn";
        public const string ConfigProxyOperation = "Configure_Proxy";
        public const string AuthID = "AuthID";
    }
}

/*
 * Fixed reason phrase texts, named by the HTTP status code each goes with: 200, 401, 404, 409, 500
 * and 501.
 */
namespace MeldaRix.StorageCenter.Wopi.Constants
{
    /// <summary>
    /// Custom WOPI reason phrases
    /// </summary>
    public static class ReasonPhrases
    {
        public const string Success200 = "Success";

        public const string Unauthorized401 = "Invalid Access Token";

        public const string NotFound404 = "File Unknown/User Unauthorized";

        public const string Conflict409 = "Lock mismatch/Locked by another interface";

        public const string InternalServerError500 = "Server Error";

        public const string NotImplemented501 = "Unsupported";

    }
}

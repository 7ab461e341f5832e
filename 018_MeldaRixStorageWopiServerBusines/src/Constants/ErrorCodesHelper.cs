namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Constants
{
    /// <summary>
    /// Codes carried in <see cref="Models.Error.Code"/> of an error response body.
    /// </summary>
    public static class ErrorCodesHelper
    {
        public const string BAD_REQUEST = "BAD_REQUEST";
    }
}

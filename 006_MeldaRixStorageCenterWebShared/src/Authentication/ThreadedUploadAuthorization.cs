namespace MeldaRix.StorageCenter.Web.Shared.Authentication
{
    /// <summary>
    /// Outcome of checking a threaded upload request's grant token ("ut").
    /// </summary>
    public enum ThreadedUploadAuthorization
    {
        /// <summary>The token names a live grant that this caller may use.</summary>
        Authorized,

        /// <summary>The request carries no token, or the token names no live grant.</summary>
        Missing,

        /// <summary>The grant exists but is not this caller's or this upload's, or is already finished.</summary>
        Unavailable
    }
}

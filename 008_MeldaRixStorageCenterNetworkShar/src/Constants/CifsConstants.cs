namespace MeldaRix.StorageCenter.NetworkShareConnector.Constants
{
    public static class CifsConstants
    {
        /// <summary>
        /// CifsAuthHandler also uses these literals directly for the cookie and the ZUID Items key,
        /// so renaming one must be mirrored there.
        /// </summary>
        public const string AuthCookieName = "CIFSConnector_AuthId";

        public const string SessionCookieName = "CIFSConnector_SessionId";

        public const string SFClientCacheKey = "SFClient";

        /// <summary>
        /// Request must be made within this amount of time of
        /// last sign on URL request.  This is checked within
        /// the CifsAuthHandler.ValidateTimestamp method.
        /// </summary>
        /// <remarks>
        /// Please update public documentation if you modify this value
        /// </remarks>
        public const int RequestExpiryTimeInSeconds = 120;

        /// <summary>
        /// ZUID, when valid, is stored in HttpContext.Items under this key.
        /// </summary>
        public const string ZoneUserIdKey = "CIFSConnector_ZoneUserId";
    }
}

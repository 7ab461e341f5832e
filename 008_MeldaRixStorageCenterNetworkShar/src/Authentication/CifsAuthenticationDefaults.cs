using MeldaRix.StorageCenter.NetworkShareConnector.Constants;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication
{
    /// <summary>
    /// The scheme the item routes authorize with: the caller's Windows session cookie.
    /// </summary>
    public static class CifsAuthenticationDefaults
    {
        public const string AuthenticationScheme = AuthenticationTypes.Cookie;
    }
}

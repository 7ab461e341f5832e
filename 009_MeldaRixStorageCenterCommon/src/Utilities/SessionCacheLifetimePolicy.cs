using System;

namespace MeldaRix.StorageCenter.Common.Utilities;

/// <summary>
/// How long a connector keeps a signed-in session in its server-side cache, given the auth cookie's time to live.
/// </summary>
public static class SessionCacheLifetimePolicy
{
    /// <summary>
    /// A cookie without a time to live lasts for the browser session, which the server cannot see end; its cached
    /// session is then kept for this long.
    /// </summary>
    public static readonly TimeSpan BrowserSessionLifetime = TimeSpan.FromHours(8);

    /// <summary>
    /// The cookie's time to live when it has one (greater than zero); otherwise BrowserSessionLifetime.
    /// </summary>
    public static TimeSpan GetLifetime(TimeSpan cookieLifetime)
    {
        return cookieLifetime > TimeSpan.Zero ? cookieLifetime : BrowserSessionLifetime;
    }
}

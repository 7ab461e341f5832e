/*
 * Cache entry for one auth cookie, holding the principal, the zone user id, and whether a token
 * reference is held.
 */
using System.Security.Claims;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication;

public class CifsSessionCookie
{
    public string ZoneUserId { get; set; }
    public bool DangerousRefAdded { get; set; }
    public ClaimsPrincipal Principal { get; set; }
}

/*
 * Supplies the zone secret, which may be null, and the service account.
 */
using CICOHostLibrary.Model;

namespace CICOHostLibrary.Common
{
    public interface ISzcConfiguration
    {
        string? GetZoneSecret();
        CicoServiceAccount GetServiceAccount();
    }
}

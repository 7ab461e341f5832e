/*
 * Contract for updating a zone's metadata from its storage configuration entries.
 */
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.Libraries.Viewers.Wopi
{
    public interface IWopiHelper
    {
        bool UpdateZoneMetadata(string zoneId, OnPremise.ZoneStorageConfig[] metadata);
    }
}

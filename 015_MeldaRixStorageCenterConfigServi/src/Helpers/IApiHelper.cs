/*
 * Contract for fetching a zone's telemetry by zone id.
 */
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers
{
    public interface IApiHelper
    {
        ZoneTelemetry GetZoneTelemetryData(string zoneId);

    }
}

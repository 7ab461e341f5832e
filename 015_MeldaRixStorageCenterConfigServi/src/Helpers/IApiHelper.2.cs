/*
 * Contract for reading a zone's telemetry, implemented by ApiHelper, which fetches it from the V3
 * API and maps it to ZoneTelemetry.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Common.Enum;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers
{
    public interface IApiHelper
    {
        ZoneTelemetry GetZoneTelemetryData(string zoneId);
    }
}

/*
 * Fetches secret rotation telemetry for one zone from the V3 API and converts it to the local
 * ZoneTelemetry model. The auth service supplies both the API client and the base URL. The zone
 * URI is built from that base URL and the zone id, the request is executed synchronously, and
 * AutoMapper copies the response onto ZoneTelemetry.
 */
using AutoMapper;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using System;
using ZoneTelemetry = MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models.ZoneTelemetry;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers
{
    public class ApiHelper : IApiHelper
    {
        private IMeldaRixAuthService _meldaRixAuthService;

        public IMeldaRixAuthService MeldaRixAuthService
        {
            // The auth service is created on first read unless a value was assigned before that;
            // the setter replaces it.
            get => _meldaRixAuthService ?? (_meldaRixAuthService = new MeldaRixAuthService());
            set => _meldaRixAuthService = value;
        }

        private static readonly MapperConfiguration _zoneTelemetryEntryMapperConfig = new(cfg =>
        {
            cfg.CreateMap<ZoneSecretRotationTelemetryEntry, ZoneTelemetry>();
        });

        private static readonly IMapper _zoneTelemetryAutoMapper = _zoneTelemetryEntryMapperConfig.CreateMapper();

        public ZoneTelemetry GetZoneTelemetryData(string zoneId)
        {
            var v3MeldaRixApi = this.MeldaRixAuthService.GetMeldaRixClient();
            var uri = CreateZoneUri(zoneId);

            var response = v3MeldaRixApi.Zones.GetZoneSecretRotationTelemetry(uri).Execute();
            return _zoneTelemetryAutoMapper.Map<ZoneTelemetry>(response);
        }

        private Uri CreateZoneUri(string zoneId)
        {
            // Setting Path replaces any path on the base URL, so zone id "abc" yields
            // .../sf/v3/Zones(abc), with the id inserted exactly as given.
            var uri = new UriBuilder(this.MeldaRixAuthService.GetMeldaRixV3ApiBaseUrl())
            {
                Path = "/sf/v3/Zones(" + zoneId + ")"
            };
            return uri.Uri;
        }
    }
}

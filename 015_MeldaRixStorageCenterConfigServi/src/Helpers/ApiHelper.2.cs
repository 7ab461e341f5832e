/*
 * Reads a zone's secret-rotation telemetry from the V3 API and converts it to the local
 * ZoneTelemetry model. GetZoneTelemetryData gets a client and base URL from the auth service,
 * which is created on first use unless one was assigned. It then builds the zone URI, runs the
 * request without cancellation and maps the reply with one shared AutoMapper instance.
 */
using AutoMapper;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Common.Enum;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers
{
    public class ApiHelper : IApiHelper
    {
        public ApiHelper() { }
        #region Mappers

        /// <summary>
        /// Built once and shared by all instances; the map copies members whose names match between
        /// the two types.
        /// </summary>
        private static readonly global::AutoMapper.MapperConfiguration _zoneTelemetryEntryMapperConfig =
            new global::AutoMapper.MapperConfiguration(cfg =>
            {
                cfg.CreateMap<ZoneSecretRotationTelemetryEntry, ZoneTelemetry>();
            });

        private static readonly global::AutoMapper.IMapper _zoneTelemetryAutoMapper =
            _zoneTelemetryEntryMapperConfig.CreateMapper();


        #endregion
        private IMeldaRixAuthService _meldaRixAuthService;

        public IMeldaRixAuthService MeldaRixAuthService
        {
            get
            {
                // The ??= operator creates a default auth service on the first read and reuses it
                // after that; a value assigned earlier is kept.
                return _meldaRixAuthService ??= new MeldaRixAuthService();
            }
            set
            {
                _meldaRixAuthService = value;
            }
        }
        public ZoneTelemetry GetZoneTelemetryData(string zoneId)
        {
            IInternalMeldaRixClient apiClient = MeldaRixAuthService.GetMeldaRixClient();
            Uri requestUri = CreateZoneUri(zoneId);
            var result = apiClient.Zones
                .GetZoneSecretRotationTelemetry(requestUri).Execute(CancellationToken.None);
            return _zoneTelemetryAutoMapper.Map<ZoneTelemetry>(result);
        }

        /// <summary>
        /// Keeps the base URL's scheme and host but replaces its path; for example, zone id abc
        /// gives the path /sf/v3/Zones(abc).
        /// </summary>
        private Uri CreateZoneUri(string zoneId)
        {
            var uriBuilder = new UriBuilder(MeldaRixAuthService.GetMeldaRixV3ApiBaseUrl())
            {
                Path = $"/sf/v3/Zones({zoneId})"
            };
            return uriBuilder.Uri;
        }
    }
}

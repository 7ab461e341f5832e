using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.CheckInCheckOutService.ApiHelpers;
using MeldaRix.StorageCenter.CheckInCheckOutService.Constants;
using MeldaRix.StorageCenter.CheckInCheckOutService.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers
{
    /// <summary>
    /// Background service to keep state file updated with heartbeat frm CICO.
    /// </summary>
    public class CicoHeartbeatServiceTask : IServiceTask
    {
        private CicoServiceOptions _options;
        private readonly IWritableOptions<CicoHeartbeatState> _heartBeatState;
        private readonly IWritableOptions<CicoServiceState> _state;
        private readonly IServer _server;
        private readonly IApiUtil _apiUtil;
        private readonly ICicoManager _cicoManager;
        private readonly ILogger<CicoHeartbeatServiceTask> _logger;
        // Static because a new task instance is built for each run.
        private static bool _endpointRefreshFailed;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="heartBeatState"></param>
        /// <param name="state"></param>
        /// <param name="optionsSnapshot"></param>
        /// <param name="server"></param>
        /// <param name="apiUtil"></param>
        /// <param name="cicoManager"></param>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public CicoHeartbeatServiceTask(
            IWritableOptions<CicoHeartbeatState> heartBeatState,
            IWritableOptions<CicoServiceState> state,
            IOptionsSnapshot<CicoServiceOptions> optionsSnapshot,
            IServer server,
            IApiUtil apiUtil,
            ICicoManager cicoManager,
            ILogger<CicoHeartbeatServiceTask> logger
        )
        {
            _heartBeatState = heartBeatState ?? throw new ArgumentNullException(nameof(heartBeatState));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _apiUtil = apiUtil ?? throw new ArgumentNullException(nameof(apiUtil));
            _cicoManager = cicoManager ?? throw new ArgumentNullException(nameof(cicoManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The options are captured once here, so a change to CicoServiceOptions takes effect
            // only when a new instance is built.
            _options = optionsSnapshot.Value;
        }

        /// <summary>
        /// Executes tasks
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task Execute(CancellationToken ct)
        {
            _logger.LogInformation($"{nameof(CicoHeartbeatServiceTask)} started");
            if (_options.IsEnabled)
            {
                // The endpoint is pushed before the heartbeat so the heartbeat request runs
                // against the current address.
                await SaveLocalAddressToSettings();

                // Reload state file as this service is not the one other than to use it. Always check for the latest data before using it.
                // This is done to avoid an instance where last check was only 5 secs ago and lockinfo hasn't been deleted.
                // Then re-check after 10secs, the diff suggests to clear all lockinfo's.
                _state.Reload();
                // Last recording timestamp of HB
                var heartbeatTime = _heartBeatState.Value.ReportedAt;
                // Current Heartbeat timestamp
                var now = DateTime.UtcNow;

                // On failure heartbeatTime keeps the last recorded value, so the gap keeps growing
                // until the call succeeds again.
                if (await _apiUtil.MakeHeartbeatRequestAsync())
                {
                    _logger.LogDebug("HeartbeatTime updated");
                    _heartBeatState.TryUpdate(x => x.SetReportedAt(now));

                    heartbeatTime = now;    //revert to current HB time when the call is successful
                }

                // After a successful call the gap is zero; with a stored ReportedAt 200 seconds
                // back and a failed call it is 200, above the 180 limit.
                var diffResult = (now - heartbeatTime).TotalSeconds;
                //to see what is the value of  diff
                _logger.LogDebug($"Seconds elapsed since last HB: {diffResult} / Inactivespan(in seconds): {CicoConstants.HEARTBEAT_INACTIVESPAN_IN_SECONDS}");
                // Strictly greater than: a gap of exactly 180 seconds does not clear lock records.
                if (diffResult > CicoConstants.HEARTBEAT_INACTIVESPAN_IN_SECONDS)
                {
                    _logger.LogDebug("Clearing all lockinfo files, whole file handle is kept by CICO service as this service is going to restart");
                    _cicoManager.RemoveAllLockInfoFiles();
                }
            }
            _logger.LogInformation($"{nameof(CicoHeartbeatServiceTask)} executed");
        }

        private async Task SaveLocalAddressToSettings()
        {
            // A missing endpoint gives null, which never equals the server address, so the first
            // run always stores it and asks for a refresh.
            var cachedEndpoint = _state.Value.Endpoint?.ToString();

            var addressFeature = _server.Features.Get<IServerAddressesFeature>();
            // First throws if the server reports no addresses, so this task expects the server to
            // be listening already.
            var serverAddress = new Uri(System.Linq.Enumerable.First(addressFeature.Addresses));
            if (cachedEndpoint != serverAddress.ToString() || _endpointRefreshFailed)
            {
                // Reloading just before the update writes onto the newest state file contents
                // rather than a stale copy.
                _state.Reload();
                _state.TryUpdate(x => x.SetEndpoint(serverAddress));
                _logger.LogInformation($"CICO endpoint set to: {serverAddress}");

                // The endpoint stays saved, since the connector reads it from the state file; a
                // failed refresh is tried again on the next run.
                _endpointRefreshFailed = !await _apiUtil.MakeCicoEndpointRefreshRequestAsync();
                if (!_endpointRefreshFailed)
                {
                    _logger.LogInformation($"Called CICO Endpoint Refresh with the base address: {serverAddress}");
                }
                else
                {
                    _logger.LogWarning($"CICO Endpoint Refresh failed for the base address: {serverAddress}");
                }
            }
        }
    }
}

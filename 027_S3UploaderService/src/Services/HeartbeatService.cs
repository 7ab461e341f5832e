using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace S3UploaderService.Services
{
    /// <summary>
    /// Sends the storage center heartbeat to the MeldaRix API.
    /// </summary>
    internal interface IHeartbeatService
    {
        Task SendHeartBeatAsync(Timer timer);
    }

    /// <summary>
    /// Sends one heartbeat for the configured storage center and records the outcome in the
    /// registry values HeartBeatStatus and HeartBeatLastSent, which the configuration UI shows.
    /// </summary>
    internal class HeartbeatService : IHeartbeatService
    {
        private readonly IStorageCenterService _storageCenterService;
        private readonly ILogger<HeartbeatService> _logger = new SzcLogger<HeartbeatService>();

        public HeartbeatService(IStorageCenterService storageCenterService)
        {
            _storageCenterService = storageCenterService;
        }

        /// <summary>
        /// A storage center that is not configured sends nothing; a failed send is recorded and
        /// the next attempt time is taken from the timer's interval.
        /// </summary>
        public async Task SendHeartBeatAsync(Timer timer)
        {
            _logger.LogDebug("HeartbeatService::SendHeartBeatAsync Enter");

            QueueSvcHelpers.SCConfig scConfig = null;
            try
            {
                scConfig = QueueSvcHelpers.GetSCConfigfromReg();
            }
            catch (Exception ex)
            {
                _logger.LogError("HeartbeatService::SendHeartBeatAsync - Could not read the SC Config: " + ex.Message);
            }

            if (scConfig == null || string.IsNullOrEmpty(scConfig.StorageCenterID))
            {
                OnPremise.setRegistryValue("HeartBeatStatus", "Not Configured");
                return;
            }

            try
            {
                await _storageCenterService.SendStorageCenterHeartbeatAsync(scConfig.StorageCenterID, OnPremise.Version, null).ConfigureAwait(false);

                OnPremise.setRegistryValue("HeartBeatStatus", "SUCCESS");
                OnPremise.setRegistryValue("HeartBeatLastSent", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception ex)
            {
                _logger.LogError("HeartbeatService::SendHeartBeatAsync - Heartbeat failed: " + ex.Message);
                OnPremise.setRegistryValue("HeartBeatStatus", "FAILED: " + ex.Message);
                if (timer != null)
                {
                    OnPremise.setRegistryValue("HeartBeatLastSent", "Next Attempt will be at " + DateTime.Now.AddMilliseconds(timer.Interval).ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }

            _logger.LogDebug("HeartbeatService::SendHeartBeatAsync Exit");
        }
    }
}

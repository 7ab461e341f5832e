using CICOHostLibrary.ApiHelpers;
using log4net;
using System;
using System.Threading;
using CICOHostLibrary.Common;
using CICOHostLibrary.SystemWrapper;

namespace CICOHostLibrary.BackgroundWorkers
{
    /// <summary>
    /// Singleton that watches two things: a registry setting that, when changed, exits the process,
    /// and the local heartbeat, whose loss for more than 180 seconds also exits the process. Both
    /// clear all lock files first.
    /// </summary>
    public class HeartBeatThread
    {
        /// <summary>
        /// Static and starts at type load, so the 180-second limit counts from startup until the
        /// first successful heartbeat.
        /// </summary>
        private static DateTime HeartbeatTime = DateTime.UtcNow;
        private readonly IApiUtil apiUtil;
        private bool _stopSendingHeartBeat;
        private static readonly ILog log = LogManager.GetLogger(typeof(HeartBeatThread));
        private readonly ICicoManager cicoManager;
        private readonly int sleepCount;
        private IRegistryHelper registryHelper;

        // dummy instance so that everyone gets same instance from first call even if other params are different
        private static volatile HeartBeatThread _heartBeatThread;
        private static object synchronize = new object();
        public static DateTime ServiceStartedAt { get; set; }

        private HeartBeatThread(IApiUtil _apiUtil, ICicoManager _cicoManager = null, int _sleepCount = 10000)
        {
            _stopSendingHeartBeat = false;
            cicoManager = _cicoManager ?? CicoManager.GetInstance();
            apiUtil = _apiUtil ?? new ApiUtil(new HttpClientService());
            sleepCount = _sleepCount;
            registryHelper = new RegistryHelper(new RegistryService());
        }

        public void CicoConfigMonitor() 
        {
            while (true) 
            {
                log.Debug("Enter.");
                //Restart the Service if the registry value is changed 
                DateTime.TryParse(registryHelper.GetRegistryValue("CICOConfigChangeTime", ServiceStartedAt.ToString(), @"Software\Obrotro\StorageZone\CIFSConfig"), out var registryConfigChangeTime);
                if(ServiceStartedAt < registryConfigChangeTime)
                { 
                    // Expectation is that NSSM will restart the service as per its config, we just need to kill it gracefully.
                    log.Info("Clearing all lockinfo files, whole file handle is kept by CICO service as this service is going to restart");
                    CicoManager.GetInstance().RemoveAllLockInfoFiles();
                    log.Info("RestartCICOServer: Restaring the CICO Windows Service");
                    Environment.Exit(0);
                }
                Thread.Sleep(sleepCount);
            }
        }

        /// <summary>
        /// Every call resets ServiceStartedAt even though the instance is created only once.
        /// Settings changed before the latest call are therefore not acted on.
        /// </summary>
        public static HeartBeatThread GetHeartBeatThread(IApiUtil _apiUtil = null, ICicoManager _cicoManager = null, int _sleepCount = 10000)
        {
            ServiceStartedAt = DateTime.UtcNow;
            // Singleton thread safe methofd with double locking
            if (_heartBeatThread == null)
            {
                lock (synchronize)
                {
                    if (_heartBeatThread == null)
                    {
                        _heartBeatThread = new HeartBeatThread(_apiUtil, _cicoManager, _sleepCount);
                    }
                }
            }
            return _heartBeatThread;
        }

        ~HeartBeatThread()
        {
            _stopSendingHeartBeat = true;
        }

        public void Start()
        {
            log.Info("HeartBeatThread started");
            while (!_stopSendingHeartBeat)
            {
                if (apiUtil.MakeHeartbeatRequestAsync().GetAwaiter().GetResult())
                {
                    log.Debug("HeartbeatTime updated");
                    HeartbeatTime = DateTime.UtcNow;
                }
                KillProcessIfNotActive();
                Thread.Sleep(sleepCount);
            }
            log.Info("HeartBeatThread stopped");
        }

        public void StopSendingHeartBeat()
        {
            log.Warn("Stopping sending heartbeat");
            _stopSendingHeartBeat = true;
        }

        private void KillProcessIfNotActive()
        {
            // Example: with the last success 200 seconds ago, 200 > 180 triggers the shutdown
            // below.
            var liveSpan =(DateTime.UtcNow - HeartbeatTime).TotalSeconds;
            log.Debug($"Seconds elapsed since last HB: {(DateTime.UtcNow - HeartbeatTime).TotalSeconds} " +
                      $"/ Inactivespan(in seconds): {Constants.HEARTBEAT_INACTIVESPAN}");
            if (liveSpan > Constants.HEARTBEAT_INACTIVESPAN)
            {
                // Expectation is that NSSM will restart the service as per its config, we just need to kill it gracefully.
                // If we remove lock infos then user might be editing a doc while thinking that he has the lock, meanwhile other CO will also happen from other SZC/user
                // We are here because this SZC has become or is partitioned from other SZC at least. In that case we need to rebuild everything once the SZC is up and we have established that

                // So there remains a posibility of the user waiting for long time for COs as every COs will fail.
                // Other possibiltiy is that user can still save the files and the updated file would be treated as oldfile and a new copy would be saved
                log.Debug($"Clearing all lockinfo files, whole file hanle is kept by CICO service as this service is going to restart");
                cicoManager.RemoveAllLockInfoFiles();
                log.Error($"Killing CICO service to clear all obtained locks as SZC is no longer reachable");
                Environment.Exit(0);
            }
        }
    }
}

/*
 * Hosts the Windows service that drives two timers. OnStart creates a heartbeat timer, whose
 * setting is read in minutes, and a recovery timer, read in seconds, and sends one heartbeat at
 * once; each heartbeat tick calls the heartbeat service again. Each recovery tick disables the
 * shared static recoveryTimer, checks the storage center configuration and runs a RecoverFile
 * pass; the timer is turned back on by that pass or by the tick's own no-configuration and error
 * paths. OnStop stops and disposes both timers.
 */
using Microsoft.Extensions.Logging;
using S3UploaderService.Services;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using Timer = System.Timers.Timer;

namespace S3UploaderService
{
    /// <summary>
    /// S3Uploader provides all Windows Service stop/start routines and routines that
    /// configure the heartbeat and recovery timers.
    /// </summary>
    public class S3Uploader : ServiceBase
    {
        private Timer heartbeatTimer;

        /// <summary>
        /// Created on first read with a StorageCenterService built from two nulls; a value assigned
        /// before OnStart is used instead.
        /// </summary>
        internal IHeartbeatService HeartbeatService
        {
            get => _heartbeatService ?? (_heartbeatService = new HeartbeatService(new StorageCenterService(null, null)));
            set => _heartbeatService = value;
        }

        private IHeartbeatService _heartbeatService;

        /// <summary>
        /// Static so that RecoverFile.StartRecovery can re-enable it at the end of a pass.
        /// </summary>
        public static Timer recoveryTimer { get; set; }

        /// <summary>
        /// ILogger -  Built in .NET lightweight logging interface.
        /// </summary>
        private readonly ILogger<S3Uploader> _logger = new SzcLogger<S3Uploader>();

        public S3Uploader()
        {
            InitializeComponent();

            // A registry failure is only logged, so the service object is still created.
            try
            {
                OnPremise.setRegistryValue("HeartBeatStatus", "Not Configured");
                OnPremise.setRegistryValue("HeartBeatLastSent", "Never Attempted");
            }
            catch (Exception ex)
            {
                _logger.LogDebug($"S3Uploader::S3Uploader Error setting the HeartBeat status in Registry, Exception {ex}");
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            //Adding Logging Configuration
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration
            {
                EnableExtendedLogging = Configuration.EnableExtendedLogging,
                LogFilesPath = Configuration.LogFile
            });

            // Run blocks until the service is stopped.
            ServiceBase.Run(new S3Uploader());
        }

        protected override void OnStart(string[] args)
        {
            _logger.LogInformation("* Starting S3Uploader");

            _logger.LogDebug("InitializeService() Enter");

            try
            {
                // An exception from InitializeTimer is logged here and not rethrown, so OnStart
                // still returns normally.
                InitializeTimer();

                // Sends the first heartbeat without waiting a full interval; the timer is passed
                // along to the heartbeat service.
                Task.Run(() => HeartbeatService.SendHeartBeatAsync(heartbeatTimer).ConfigureAwait(false));
            }
            catch (Exception e)
            {
                _logger.LogError("S3UploaderService::InitializeService - Exception Occurred:" + e.Message + " " + e.StackTrace);
            }

            _logger.LogDebug("InitializeService() called");
        }

        protected override void OnStop()
        {
            _logger.LogInformation("* Stopping S3Uploader");

            ShutdownService();

            base.Dispose();
        }

        protected void ShutdownService()
        {
            // The null checks cover a stop after InitializeTimer failed before creating a timer.
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Stop();
                heartbeatTimer.Dispose();
            }

            if (recoveryTimer != null)
            {
                recoveryTimer.Stop();
                recoveryTimer.Dispose();
            }

            _logger.LogDebug("--- ShutdownService called! I will stop working soon.");
        }

        /// <summary>
        /// Each timer is created only while its field is null, so a second call neither adds
        /// handlers twice nor replaces a running timer. Any exception is logged and rethrown to
        /// OnStart.
        /// </summary>
        private void InitializeTimer()
        {
            _logger.LogDebug("--- InitializeTimer called:Enter");

            try
            {
                if (heartbeatTimer == null)
                {
                    heartbeatTimer = new Timer();
                    heartbeatTimer.AutoReset = true;

                    heartbeatTimer.Interval = (1000 * 60) * Convert.ToDouble(MeldaRix.Libraries.StorageCenter.Configuration.Get("HeartBeat-Interval"));

                    try
                    {
                        // Until a heartbeat has succeeded, the registry shows when the next
                        // attempt is due, for example now plus 300000 ms with a 5-minute setting.
                        if (OnPremise.getRegistryValue("HeartBeatStatus", null) != "SUCCESS")
                        {
                            OnPremise.setRegistryValue("HeartBeatLastSent", "Next Attempt will be at " + DateTime.Now.AddMilliseconds(heartbeatTimer.Interval).ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("S3UploaderService::InitializeTimer - Unable to update the Next Heartbeat Attempt time Exception:" + e.Message + " " + e.StackTrace);
                    }

                    // The async lambda is an async void handler that the timer does not wait for,
                    // so a slow heartbeat can still be running when the next tick fires.
                    heartbeatTimer.Elapsed += new ElapsedEventHandler(async (object s, ElapsedEventArgs e) =>
                    {
                        await heartbeatTimer_ElapsedAsync().ConfigureAwait(false);
                    });

                    heartbeatTimer.Start();
                }

                if (recoveryTimer == null)
                {
                    recoveryTimer = new Timer();
                    recoveryTimer.AutoReset = true;

                    // Seconds to milliseconds: a setting of 30 gives 1000 × 30 = 30000 ms.
                    recoveryTimer.Interval = 1000 * Convert.ToDouble(MeldaRix.Libraries.StorageCenter.Configuration.Get("Recovery-Interval"));

                    recoveryTimer.Elapsed += new ElapsedEventHandler(OnRecoveryTimedEvent);

                    recoveryTimer.Start();
                }
            }
            catch (Exception e)
            {
                _logger.LogError("S3UploaderService::InitializeTimer Exception Occured:" + e.Message + " " + e.StackTrace);
                throw;
            }
            _logger.LogDebug("--- InitializeTimer called:Exit");
        }

        private async Task heartbeatTimer_ElapsedAsync()
        {
            await HeartbeatService.SendHeartBeatAsync(heartbeatTimer).ConfigureAwait(false);
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnRecoveryTimedEvent(object source, ElapsedEventArgs e)
        {
            _logger.LogDebug(string.Format("The RecoveryTimer event was raised at {0}", e.SignalTime));

            // Disabled for the whole pass so AutoReset cannot start an overlapping one.
            // StartRecovery turns it back on; a pass without configuration, or the catch below on
            // failure, does so itself.
            recoveryTimer.Enabled = false;

            // Marks the pool thread running this handler as background so it does not keep the
            // process alive.
            Thread.CurrentThread.IsBackground = true;

            SCConfig objSCConfig = null;

            try
            {
                /* Get the upload information and initiate necessary
                 * sanity checks.
                 */
                bool doContinue = true;

                // Get the SC Config values
                try
                {
                    // Only a failure whose message is exactly "Not Configured" is swallowed,
                    // leaving objSCConfig null; any other exception goes to the outer catch, which
                    // logs it and re-enables the timer.
                    objSCConfig = QueueSvcHelpers.GetSCConfigfromReg();
                }
                catch (Exception ex)
                {
                    _logger.LogError("FileCopy::OnStart - Exception Occurred:" + ex.Message + " " + ex.StackTrace);

                    //SCConfig is not configured, Ignore for Recovery
                    if (ex.Message != "Not Configured")
                    {
                        throw;
                    }
                }

                // Without configuration there is nothing to recover, so the timer is re-enabled
                // here for the next tick.
                if (objSCConfig == null)
                {
                    //SCConfig is not configured, Ignore for Recovery
                    _logger.LogDebug("Could not obtain the SC Config values");
                    doContinue = false;
                    recoveryTimer.Enabled = true;
                }
                else
                {
                    doContinue = true;
                }

                if (doContinue)
                {
                    string localInstallDir = objSCConfig.InstallDir;
                    string localZoneID = objSCConfig.ZoneID;
                    string storageCenterUrl = objSCConfig.StorageCenterUrl;

                    // Trailing spaces and backslashes are stripped before the empty check, so
                    // "C:\Zone\ " becomes "C:\Zone" and a value of only "\" counts as empty. A
                    // null InstallDir throws here and reaches the outer catch.
                    localInstallDir = localInstallDir.TrimEnd(new char[] { ' ', '\\' });

                    // Any empty field ends the tick; the timer is re-enabled before returning
                    // because StartRecovery will not run to do it.
                    if (localInstallDir == "" || localZoneID == "" || storageCenterUrl == "" || objSCConfig.MeldaRixUrl == "" || objSCConfig.StorageCenterID == "")
                    {
                        _logger.LogDebug("Storage Center configuration not found");
                        recoveryTimer.Enabled = true;
                        return;
                    }

                    // Runs synchronously on this thread; StartRecovery re-enables the timer when
                    // it completes normally.
                    new RecoverFile().StartRecovery();
                }
            }
            catch (Exception ex)
            {
                // Covers failures from the configuration read and from StartRecovery, so an
                // exception does not leave the timer switched off.
                _logger.LogError("Exception: \n" + ex.Message + " \n" + ex.StackTrace);
                recoveryTimer.Enabled = true;
            }

            _logger.LogDebug("S3Uploader::OnRecoveryTimedEvent - Exit");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only when disposing is true.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "S3Uploader";
        }
    }
}

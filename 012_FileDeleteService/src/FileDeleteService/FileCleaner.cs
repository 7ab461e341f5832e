/*
 * A Windows service that runs three timers. The producer timer checks connectivity to MeldaRix,
 * may wait for the off-peak window, and on permitted nodes starts an UpdateQueueThread. The delete
 * timer runs DeleteFile.StartDeletion, first waiting for the off-peak window when the configured
 * interval is exactly one day. The size-threshold timer starts a persistent-storage cleanup when
 * cloud storage is enabled and SpaceHealth reports a problem. OnStart creates and enables the
 * timers and loads SCConfig, OnStop stops them, and Dispose releases them; each handler disables
 * its own timer while it works so runs of the same job do not overlap.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using MeldaRix.Libraries.StorageCenter;
using SCConfiguration = MeldaRix.Libraries.StorageCenter.Configuration;
using System.Diagnostics;
using MeldaRix.Libraries.Logging;
using System.Threading;

namespace FileDeleteService
{
    using FileDeleteService.Monitoring;

    class FileCleaner : ServiceBase
    {
        // Maintain a static to ensure only this class instantiates Random()
        readonly static Random random = new Random();
        
        /// <summary>
        /// Created when the type loads but given no interval until OnStart sets one, so this field
        /// is non-null from the start; the other two timers stay null until OnStart creates them.
        /// </summary>
        private static readonly System.Timers.Timer DeleteTimer = new System.Timers.Timer();
        /// <summary>
        /// Starts at yesterday and is set to today only when the producer thread is started.
        /// </summary>
        private DateTime GetFilesLastrun = DateTime.Today.AddDays(-1);

        public static System.Timers.Timer GetFilesTimer;

        public static System.Timers.Timer CheckSizeThreasholdTimer;

        /// <summary>
        /// Filled from the registry in OnStart, and stays null when the registry reports the
        /// service as not configured.
        /// </summary>
        public static QueueSvcHelpers.SCConfig SCConfig;

        static void Main(string[] args)
        {
            // Logging is set up before the first log write, so the Enter message below already
            // uses this path and level.
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration
            {
                EnableExtendedLogging = SCConfiguration.EnableExtendedLogging,
                LogFilesPath = SCConfiguration.LogFile
            });

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("Service Main - Enter"));

            // Run blocks until the service stops, so the Exit message is written only after
            // shutdown.
            ServiceBase.Run(new FileCleaner());

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("Service Main - Exit"));
        }

        public FileCleaner()
        {
            ServiceName = "SCFileCleanSvc";

            try
            {
                // Each new service object resets these status values to these defaults; the
                // connectivity check in OnStart then overwrites DeleteSvcStatus.
                OnPremise.setRegistryValue("DeleteSvcStatus", "Not Configured");
                OnPremise.setRegistryValue("DeleteSvcSFConnectLastSent", "Never Attempted");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, String.Format("FileCleaner::FileCleaner Error setting the SF Connectivity status in Registry, Exception {0}", ex.Message));
            }
        }

        protected override void OnStart(string[] args)
        {
            LogManager.WriteLog(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner::OnStart - Enter"));

            // Check and update the connectivity of MeldaRix
            OnPremise.IsMeldaRixReachable("DeleteSvcStatus");

            if (Configuration.AttachDebugger)
            {
                Debugger.Launch();
            }

            try
            {
                // Only run the producer process once per day per config server.
                var interval = Configuration.ProducerTimerInterval;
                // Intervals longer than an hour are shortened by 0 to 19 minutes, so a 24-hour
                // setting becomes, for example, 23:47; intervals of an hour or less are used
                // unchanged.
                if (interval > TimeSpan.FromHours(1))
                {
                    interval -= TimeSpan.FromMinutes(random.Next(20));
                }

                LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, "FileCleaner::OnStart Producer Timer Interval Set to : " + interval);
                GetFilesTimer = new System.Timers.Timer(interval.TotalMilliseconds);
                GetFilesTimer.Elapsed += new ElapsedEventHandler(OnGetFilesTimedEvent);
                GetFilesTimer.Enabled = true;

                try
                {
                    // The next-attempt time is written only when the status is neither OK nor "No
                    // Response from MainApp", for example 24 hours from now for an unjittered
                    // daily interval.
                    if (!OnPremise.getRegistryValue("DeleteSvcStatus").StartsWith("OK") &&
                        !OnPremise.getRegistryValue("DeleteSvcStatus").StartsWith("No Response from MainApp"))
                    {
                        OnPremise.setRegistryValue("DeleteSvcSFConnectLastSent", "Next Attempt will be at " + DateTime.Now.AddMilliseconds(interval.TotalMilliseconds).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, $"FileCleaner::OnStart - Unable to update the Next MeldaRix Connectivity time Exception:{ex.Message}{ex.StackTrace}");
                }

                // Configure and and start the delete timer.
                DeleteTimer.Elapsed += new ElapsedEventHandler(OnDeleteTimedEvent);
                // Read once here. Unlike the producer interval, this getter adds its 0 to 19
                // minutes of jitter instead of subtracting it.
                DeleteTimer.Interval = DeleteCheckInterval;
                DeleteTimer.Start();
                LogManager.WriteLog(LogLevel.Error, LogMessageType.EnterExit, $"FileCleaner::OnStart - Started delete timer. Interval from config: {Configuration.DeleteTimerInterval:g} days, Interval: {DeleteTimer.Interval:g} ms");

                // Trigger the CheckSizeThreasholdTimer periodically to verify current folder sizes.
                CheckSizeThreasholdTimer = new System.Timers.Timer(Configuration.CheckSizeThreasholdTimer * 1000);
                // The threshold setting is in seconds and is multiplied by 1000 for the timer, so
                // a value of 300 gives a 5-minute period.
                CheckSizeThreasholdTimer.Elapsed += new ElapsedEventHandler(OnCheckSizeThreasholdTimedEvent);
                CheckSizeThreasholdTimer.Enabled = true;

                try
                {
                    // This runs after all three timers are already enabled, so a failure here
                    // leaves them running.
                    SCConfig = QueueSvcHelpers.GetSCConfigfromReg();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, $"FileCleaner::OnStart - Exception Occurred:{ex.Message} {ex.StackTrace}");

                    // An exception whose message is "Not Configured" is only logged. Any other
                    // exception is rethrown to the outer catch, which also only logs it.
                    if (ex.Message != "Not Configured")
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // OnStart does not rethrow, so the service still reports as started, with
                // whichever timers were enabled before the failure.
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, "FileCleaner::OnStart Exception:" + ex.Message + ex.StackTrace);
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner::OnStart - Exit"));
        }

        protected override void OnStop()
        {
            LogManager.WriteLog(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner::OnStop - Enter"));

            // If OnStart failed before creating the producer or threshold timer, that timer is
            // still null, so each timer is checked before it is stopped.
            if (DeleteTimer != null)
            {
                DeleteTimer.Stop();
            }
            if (GetFilesTimer != null)
            {
                GetFilesTimer.Stop();
            }
            if (CheckSizeThreasholdTimer != null)
            {
                CheckSizeThreasholdTimer.Stop();
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner::OnStop - Exit"));
        }

        protected override void Dispose(bool disposing)
        {
            // Timers are released only when disposal is explicit, not during finalization.
            if (disposing)
            {
                if (DeleteTimer != null)
                {
                    DeleteTimer.Dispose();
                }
                if (GetFilesTimer != null)
                {
                    GetFilesTimer.Dispose();
                }
                if (CheckSizeThreasholdTimer != null)
                {
                    CheckSizeThreasholdTimer.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void OnCheckSizeThreasholdTimedEvent(object source, ElapsedEventArgs e)
        {
            // When cloud storage is disabled, the event does nothing and the timer keeps firing at
            // its normal period.
            if (OnPremise.IsCloudStorageEnabled())
            {
                // Disabled during the check so that a long cleanup cannot overlap the next tick;
                // the timer is re-enabled after the catch, so an exception does not stop it.
                CheckSizeThreasholdTimer.Enabled = false;
                LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("The CheckSizeThreasholdTimer event was raised at {0}", e.SignalTime));

                try
                {
                    if (!SpaceHealth.GetSpaceHealth())
                    {
                        LogManager.WriteLog1(LogLevel.Error, LogMessageType.Warning, String.Format("FileCleaner::OnCheckSizeThreasholdTimedEvent: Threhold reached, triggering cleanup"));
                        // The cleanup runs on the timer's own thread at the lowest priority, so it
                        // yields to other work on the machine.
                        Thread.CurrentThread.IsBackground = true;
                        Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                        DeleteFile.CleanUpPersistentStorage(DeleteFile.CleanupOperation.UnExpected);
                    }
                    else
                    {
                        LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner::OnCheckSizeThreasholdTimedEvent: SpaceHealth is good."));
                    }
                }
                catch(Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, $"Caught exception while check space health: {ex}");
                }

                CheckSizeThreasholdTimer.Enabled = true;
            }
            
        }
        /// <summary>
        /// A daily setting gives 24 hours plus 0 to 19 minutes, returned in milliseconds as the
        /// timer expects; settings of one hour or less get no jitter.
        /// </summary>
        private static double DeleteCheckInterval
        {
            get
            {
                var interval = Configuration.DeleteTimerInterval;
                if (interval > TimeSpan.FromHours(1))
                {
                    interval += TimeSpan.FromMinutes(random.Next(20));
                }

                return interval.TotalMilliseconds;
            }
        }

        private static void OnDeleteTimedEvent(Object source, ElapsedEventArgs elapsedEventArgs)
        {
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner.OnDeleteTimedEvent The DeleteTimed event was raised at {0}", elapsedEventArgs.SignalTime));

            bool timerStopped = false;

            // If OnStop has already stopped the timer, an Elapsed event that still arrives is
            // dropped here.
            if (!DeleteTimer.Enabled)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Error, $"FileCleaner.OnDeleteTimedEvent Timer stopped. This event will not be processed.");
                return;
            }

            // The flag records that this call stopped the timer, so the finally block restarts it
            // only in that case.
            DeleteTimer.Stop();
            timerStopped = true;

            try
            {
                Thread.CurrentThread.IsBackground = true;
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

                // The off-peak wait applies only when the delete interval is exactly one day; any
                // other interval deletes right away.
                if (Configuration.DeleteTimerInterval == TimeSpan.FromDays(1))
                {
                    var delayTime = GetDelayForOffPeakExecution(true);
                    if (delayTime > TimeSpan.Zero)
                    {
                        LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit,
                            $"FileCleaner.OnDeleteTimedEvent Waiting for {delayTime:g} days. Scheduled wake-up time: {DateTime.Now + delayTime:T}");
                        // This timer-pool thread sleeps until the window opens, which can be most
                        // of a day; the timer is stopped meanwhile, so no second delete run
                        // starts.
                        Thread.Sleep(delayTime);
                    }
                }

                new DeleteFile().StartDeletion();

            }
            catch (Exception ex)
            {
                // Log the error.
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, $"FileCleaner.OnDeleteTimedEvent exception: {ex}");
            }
            finally
            {
                // Resume the timer.
                if (timerStopped && (!DeleteTimer.Enabled))
                {
                    // Restarting with the same Interval counts the next run from the end of this
                    // run, not from when it fired.
                    DeleteTimer.Start();
                }
            }

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner.OnDeleteTimedEvent - Exit"));
        }

        void OnGetFilesTimedEvent(Object source, ElapsedEventArgs e)
        {
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, string.Format("The GetFiles event was raised at {0}", e.SignalTime));

            Thread.CurrentThread.IsBackground = true;
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;

            // Check and update the connectivity of MeldaRix
            OnPremise.IsMeldaRixReachable("DeleteSvcStatus");

            // TotalHours is rounded, so a jittered interval of 23:41 (23.68 hours) still counts as
            // 24 and gets the off-peak wait.
            if (Convert.ToInt32(Configuration.ProducerTimerInterval.TotalHours) == 24)
            {
                // The delay is rounded to whole hours: 2 h 40 min waits 3 hours, and 20 minutes
                // rounds to 0, so there is no wait. This call and the sleep come before the try
                // block.
                int delaytime = Convert.ToInt32(GetDelayForOffPeakExecution().TotalHours);
                if (delaytime > 0)
                {
                    // Converts the whole hours to milliseconds.
                    System.Threading.Thread.Sleep(delaytime * 1000 * 60 * 60);
                }
            }

            try
            {
                // The timer is turned off before the work. The catch handles only
                // NullReferenceException, so any other exception escapes the handler; the finally
                // block turns the timer back on.
                GetFilesTimer.Enabled = false;
                // Runs when all nodes may produce, or when the registry value parses as true. The
                // non-short-circuit & still evaluates TryParse, which sets allowed to false when
                // parsing fails.
                if (Configuration.ProducerRunOnAllNodes || (bool.TryParse(OnPremise.getRegistryValue("isPrimaryConfigServer"), out bool allowed) & allowed))
                {
                    GetFilesLastrun = DateTime.Today;
                    var ufqthread = new UpdateQueueThread();

                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, $"Starting UpdateQueue Thread");
                    // The handler does not wait for the thread, so the timer is re-enabled while
                    // the thread may still be running.
                    ufqthread.Start();
                }
                else
                {
                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, $"Not starting UpdateQueue Thread");
                }

            }
            catch (NullReferenceException exNullReferenceException)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, string.Format($"{exNullReferenceException.Message.ToString()}"));
            }
            finally
            {
                // Re-enabling restarts the countdown from the full interval.
                GetFilesTimer.Enabled = true;
            }
            
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.EnterExit, String.Format("FileCleaner::OnGetFilesTimedEvent - Exit"));
        }

        /// <summary>
        /// Returns the time to wait until the off-peak window opens, or zero when now is inside it.
        /// With a 01:00 to 05:00 window and now at 07:00, the wait is (24 − 7) + 1 = 18 hours.
        /// </summary>
        private static TimeSpan GetDelayForOffPeakExecution(bool addRandomStartDelay = false)
        {
            var delayTime = TimeSpan.Zero;
            var now = DateTime.Now.TimeOfDay;

            var startTime = Configuration.OffPeakTimeOfDayStart;
            var endTime = Configuration.OffPeakTimeOfDayEnd;

            // Bounds outside 0 to 24 hours throw. The delete handler catches this, but in
            // OnGetFilesTimedEvent the call sits before the try block.
            if (startTime < TimeSpan.Zero || startTime > TimeSpan.FromHours(24) ||
                endTime < TimeSpan.Zero || endTime > TimeSpan.FromHours(24))
            {
                throw new ArgumentOutOfRangeException();
            }
            else if (startTime > endTime)
            {
                // Account for off-peak overnight starting tonight, or started last night.
                if (now < endTime)
                {
                    // For a 22:00 to 06:00 window at 03:00, now becomes 27:00 and the end becomes
                    // 30:00, so the wait is zero; at 12:00 now stays below the start and the wait
                    // is 10 hours.
                    now += TimeSpan.FromDays(1);
                }
                endTime += TimeSpan.FromDays(1);
            }

            if (now < startTime)
            {
                delayTime = startTime - now;
            }
            else if (now > endTime)
            {
                delayTime = (TimeSpan.FromDays(1) - now) + startTime;
            }

            // If delaying
            if (delayTime > TimeSpan.Zero && addRandomStartDelay)
            {
                // Wait for a random number between 1 and 10% of the cleaning window duration.
                int maxDelay = 1 + random.Next(Convert.ToInt32((endTime - startTime).TotalMinutes / 10));
                // For a 22:00 to 06:00 window the length is 480 minutes, so random.Next(48) gives
                // 0 to 47 and the extra wait is 1 to 48 minutes. A window shorter than 5 minutes
                // rounds to Next(0), which returns 0, giving exactly 1 minute.
                delayTime += TimeSpan.FromMinutes(maxDelay);
            }

            // Logs the bounds after any overnight shift, so an end such as 06:00 can appear as
            // 1.06:00:00.
            LogManager.WriteLog(LogLevel.Error, LogMessageType.EnterExit, $"FileCleaner::GetDelayForOffPeakExecution Start: {startTime:g}, End: {endTime:g}, Delay: {delayTime:g}, Now: {DateTime.Now:g}, Time after delay: {DateTime.Now + delayTime:g}");

            return delayTime;
        }
    }
}

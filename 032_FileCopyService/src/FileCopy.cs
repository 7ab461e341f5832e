/*
 * Runs a Windows service that calls IsMeldaRixReachable with the CopySvcStatus key at start, reads
 * a thread limit and an interval from app config, and starts a repeating timer. Each tick pauses
 * the timer, runs one CopyFile pass with that thread limit, then re-enables the timer to keep
 * passes from overlapping. The static timer and configuration are shared by OnStart, the tick
 * handler and OnStop.
 */
using System;
using System.ServiceProcess;
using System.Web;
using System.Configuration;
using MeldaRix.Libraries.StorageCenter;
using System.Threading;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using MeldaRix.Libraries.Logging;
using System.Net.Sockets;

namespace FileCopyService
{ 
    /// <summary>
    /// Windows service that records MeldaRix connectivity in the registry and runs a timed copy
    /// job with a bounded number of queue-processing threads.
    /// </summary>
    class FileCopy : ServiceBase
    {
        /// <summary>
        /// Stays null if OnStart fails before creating it, which is why OnStop checks it.
        /// </summary>
        public static System.Timers.Timer CopyTimer;
        /// <summary>
        /// Stays null when the registry load fails with the Not Configured message.
        /// </summary>
        public static SCConfig SCConfig;

        static void Main(string[] args)

        {
            // Set up before the service runs so that the constructor and OnStart can already log.
            var loggerconfig = new SzcLoggerConfiguration()
            {
                EnableExtendedLogging = MeldaRix.Libraries.StorageCenter.Configuration.EnableExtendedLogging,
                LogFilesPath = MeldaRix.Libraries.StorageCenter.Configuration.LogFile
            };
            SzcLoggerSetup.AddLogging(loggerconfig);

            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy Service Main Enter");
            ServiceBase.Run(new FileCopy());
            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy Service Main Exit");
        }
        /// <summary>
        /// Resets both registry status values on each construction; a registry failure is only
        /// logged.
        /// </summary>
        public FileCopy()
        {

            ServiceName = "SCFileCopySvc";
            try
            {
                OnPremise.setRegistryValue("CopySvcStatus", "Not Configured");
                OnPremise.setRegistryValue("CopySvcSFConnectLastSent", "Never Attempted");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.WARN, LogMessageType.ERROR, $"FileCopy::FileCopy Error setting the SF Connectivity status in Registry, Exception {ex.Message}");

            }

        }
        protected override void OnStart(string[] args)
        {
            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy::OnStart Enter");
            OnPremise.IsMeldaRixReachable("CopySvcStatus");
            
            try
            {

                // Config values of 0 or below -1 fall back to 4, while -1 and positive values are
                // kept: 0 gives 4, -1 stays -1, 8 stays 8. A non-numeric value throws into the
                // outer catch before any timer exists.
                var maxQPThreads = 4;
                var confMaxQPThreads = ConfigurationManager.AppSettings.Get("max-queue-processing-threads");
                if (confMaxQPThreads != null)
                {
                   maxQPThreads = Convert.ToInt32(confMaxQPThreads);
                   if ( ((maxQPThreads  < -1) || (maxQPThreads == 0)))
                        maxQPThreads = 4;
                }

                // A missing or non-numeric setting throws here, so no timer starts; a value of
                // zero or less becomes 10000 ms.
                var interval = Convert.ToInt32(ConfigurationManager.AppSettings["CopyTimer"].ToString());
                interval = interval > 0 ? interval : 10000;
                try
                {
                    // When the status does not start with OK, records the time of the first tick,
                    // e.g. an interval of 10000 at 12:00:00 gives 12:00:10.
                    if (OnPremise.getRegistryValue("CopySvcStatus").StartsWith("OK") == false)
                    {
                        OnPremise.setRegistryValue("CopySvcSFConnectLastSent", "Next Attempt will be at " + DateTime.Now.AddMilliseconds(interval).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.WARN, LogMessageType.ERROR, $"FileCopy::OnStart - Unable to update the Next MeldaRix Connectivity time Exception:" + ex.Message + ex.StackTrace);

                }

                LogManager.WriteLog(LogLevel.WARN, LogMessageType.INFO, $"FileCopy::OnStart Timer Interval Set to : " + interval.ToString() + " ms");
                CopyTimer = new System.Timers.Timer(interval);
                // The lambda captures the thread limit read at start, so every tick uses that
                // value.
                CopyTimer.Elapsed += (source, e) => OnCopyTimedEvent(source, e, maxQPThreads);
                CopyTimer.Enabled = true;

                try
                {
                    // Runs after the timer is enabled, so ticks go on even if this load fails; a
                    // Not Configured failure is logged and ignored, and others are rethrown to the
                    // outer catch, which only logs them.
                    SCConfig = QueueSvcHelpers.GetSCConfigfromReg();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.WARN, LogMessageType.ERROR, $"FileCopy::OnStart - Exception Occurred:{ex.Message} {ex.StackTrace}");
                    if (ex.Message != "Not Configured")
                        throw;
                }

            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.WARN, LogMessageType.ERROR, $"Exception: \n{ex.Message} \n{ex.StackTrace}");
            }
            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy::OnStart Exit");


        }
        protected override void OnStop()
        {
            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy::OnStop Enter");

            if (CopyTimer != null)
            {
                CopyTimer.Stop();
                CopyTimer.Dispose();
            }

            Dispose();

            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy::OnStop Exit");
        }

        /// <summary>
        /// Disabling the timer for the pass keeps passes from overlapping; re-enabling restarts the
        /// interval, so the next pass starts one interval after this one ends.
        /// </summary>
        private void OnCopyTimedEvent(object source, System.Timers.ElapsedEventArgs e, int maxQPThreads)
        {
            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy::OnCopyTimedEvent Enter");
            // Pause Timer
            CopyTimer.Enabled = false;
            Thread.CurrentThread.IsBackground = true;
            // Copy errors are logged and swallowed so that the timer is re-enabled afterwards.
            try
            {
                CopyFile copyFile = new CopyFile(maxQPThreads);
                copyFile.StartCopy();
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.WARN, LogMessageType.ERROR, $"Exception: \n{ex.Message} \n{ex.StackTrace}");
            }
            // Resume Timer
            CopyTimer.Enabled = true;
            LogManager.WriteLog1(LogLevel.DEBUG, LogMessageType.INFO, $"FileCopy::OnCopyTimedEvent Exit");

        }

     

    } 
}

/*
 * Leaves a derived service only its work loop, plus optional setup and teardown. InitializeService
 * runs synchronously in OnStart, so if it throws, no thread is started. BackgroundTask ends only
 * when it returns, so ShutdownService or the loop itself must make it stop; the join gives up
 * after 30 seconds.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace CloudStorageUploaderService.Libraries
{
    /// <summary>
    /// Base of the uploader service: OnStart runs InitializeService, then BackgroundTask on its own
    /// thread; OnStop runs ShutdownService and waits for that thread to end.
    /// </summary>
    public abstract class ServiceBaseClass : ServiceBase
    {
        private Thread _backgroundThread;

        public static void Run(ServiceBase service)
        {
            ServiceBase.Run(service);
        }

        protected override void OnStart(string[] args)
        {
            InitializeService();
            // A background thread does not keep the process alive, so one still running after the
            // wait does not block exit.
            _backgroundThread = new Thread(BackgroundTask) { IsBackground = true, Name = ServiceName };
            _backgroundThread.Start();
        }

        protected override void OnStop()
        {
            ShutdownService();
            // The ?. covers a stop when OnStart never created the thread, e.g. after
            // InitializeService threw.
            _backgroundThread?.Join(TimeSpan.FromSeconds(30));
        }

        protected virtual void InitializeService()
        {
        }

        protected abstract void BackgroundTask();

        protected virtual void ShutdownService()
        {
        }

        protected static void Log(string message, params object[] args)
        {
            LogManager.WriteLine(message, args);
        }

        protected static void LogDebug(string message, params object[] args)
        {
            if (MeldaRix.Libraries.StorageCenter.Configuration.EnableExtendedLogging)
            {
                LogManager.WriteLine(message, args);
            }
        }

        protected static void LogError(string message, params object[] args)
        {
            LogManager.LogError(message, args);
        }
    }
}

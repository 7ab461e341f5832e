/*
 * Runs the email proxy as a Windows service: Main logs the assembly version, dumps settings, then
 * hands one ProxyEmailService to the service control manager.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using log4net.Config;
using ProxyEmailService.Utility;
using MeldaRix.Libraries.StorageCenter;

namespace ProxyEmailService
{
    static class Program
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Gives the executing assembly's version for the startup log line.
        /// </summary>
        public static string Version
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return version.ToString();
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            Log.InfoFormat("Program.Main() entry. version: {0}", Version);
            Settings.Dump();

            ServiceBase[] servicesToRun = new ServiceBase[] { new ProxyEmailService() };
            // ServiceBase.Run blocks until the service stops, so the exit log is written after
            // shutdown.
            ServiceBase.Run(servicesToRun);

            Log.Info("Program.Main() exit");
        }
    }
}

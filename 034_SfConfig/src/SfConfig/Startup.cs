/*
 * Sets up logging with extended logging turned on and a log path value built from the executing
 * assembly's folder plus logs\SfConfig-.
 */
using System.IO;
using System.Reflection;
using MeldaRix.Libraries.Logging;

namespace SfConfig
{
    public static class Startup
    {
        public static void Configure()
        {
            // Logging configuration
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration()
            {
                EnableExtendedLogging = true,
                LogFilesPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+"\\logs\\SfConfig-"
                
            });
        }
    }
}

/*
 * Sets up extended logging, writing files that begin with "SfConfigBR-" into a logs folder beside
 * the executing assembly; each cmdlet's OnImport calls it.
 */
using System.IO;
using System.Reflection;
using MeldaRix.Libraries.Logging;

namespace SfConfigBR
{
    public static class Startup
    {
        public static void Configure()
        {
            var loggerConfig = new SzcLoggerConfiguration
            {
                EnableExtendedLogging = true,
                LogFilesPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\logs\SfConfigBR-"
            };
            SzcLoggerSetup.AddLogging(loggerConfig);
        }
    }

}

using log4net.Config;
using System.ServiceProcess;

namespace AVScanService
{
    public static class Program
    {
        /// <summary>
        /// Service entry: logging from the log4net section of the app.config, then the scan service
        /// under the service control manager (mono-service under Mono).
        /// </summary>
        public static void Main()
        {
            XmlConfigurator.Configure();

            ServiceBase.Run(new AVScanService());
        }
    }
}

/*
 * Runs a Windows service that waits until two registry flags turn on a feature, then hosts a WCF
 * net.tcp endpoint for CICOHostService on localhost. OnStart hands the work to a background task,
 * which polls IsCicoEnabled and then calls HostCicoEndpoint. That method picks a port from the
 * stored endpoint address, retries on a random free port when the address is taken, and stores the
 * final address in the registry. OnStop and OnShutdown share the host field with it so they can
 * clear lock info files and close the host. An installer class registers the service.
 */
using CICOHostLibrary;
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.BackgroundWorkers;
using CICOHostLibrary.Common;
using CICOHostLibrary.SystemWrapper;
using log4net;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace CICOService
{
    /// <summary>
    /// Service entry class; the host field stays null until hosting succeeds, which is how
    /// ReleaseAllLocks knows whether there is anything to close.
    /// </summary>
    public class CICOService : ServiceBase
    {
        private ServiceHost host;
        private const string Service = "CICOService";
        private IContainer components;
        private static readonly ILog log = LogManager.GetLogger(typeof(CICOService));

        public CICOService()
        {
            InitializeComponent();
        }

        private static void Main(string[] args)
        {
            log.Info("CICO service started");
            // ServiceBase.Run blocks until the service stops, so the exit log line is written only
            // after shutdown.
            Run(new CICOService());
            log.Info("CICO service exited");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The polling loop can run for a long time, so it runs on a task and OnStart
                // returns at once to the service control manager.
                Task.Run(() =>
                {
                    CheckForCicoEnabledAndHostCicoService();
                });
            }
            catch (Exception e)
            {
                log.Error($"Failed to start the service, Exception : {e}");
                throw;
            }
        }
        private void CheckForCicoEnabledAndHostCicoService()
        {
            // The registry is read again on every pass, so turning the flags on later starts
            // hosting without a restart.
            while (!IsCicoEnabled())
            {
                //checking every minute
                Thread.Sleep(Constants.CICO_ENABLE_CHECK_DURATION_MILLI_SECS);
            }

            //host service here
            HostCicoEndpoint();
          
        }

        private Boolean IsCicoEnabled()
        {
            IRegistryHelper registryHelper = new RegistryHelper(new RegistryService());
            var isCifsEnabled = registryHelper.GetRegistryValue("CIFSEnabled", null, "Software\\Obrotro\\StorageZone");
            Boolean checkIfCIFSEnabled, result;
            // Boolean.TryParse accepts only "true" or "false" in any letter case; a missing value,
            // the null default or any other text counts as disabled.
            checkIfCIFSEnabled = Boolean.TryParse(isCifsEnabled, out result) && result;
            if (!checkIfCIFSEnabled)
            {
                log.Debug("CIFS is not enabled.");
                return false;
            }
            var isCicoForCifsEnabled = registryHelper.GetRegistryValue("CICOForCIFSEnabled",
                null, "Software\\Obrotro\\StorageZone\\CIFSConfig");
            Boolean checkIfCICOForCifsEnabled;
            checkIfCICOForCifsEnabled = Boolean.TryParse(isCicoForCifsEnabled, out result) && result;
            if (!checkIfCICOForCifsEnabled)
            {
                log.Debug("CICO is not enabled.");
                return false;
            }

            return true;
        }

        private void HostCicoEndpoint()
        {
            log.Info($"HostCicoEndpoint Enter.");
            IRegistryHelper registryHelper = new RegistryHelper(new RegistryService());
            IHttpClient httpClient = new HttpClientService();
            var szConfiguration = SzcConfiguration.GetInstance(null);
            IApiUtil apiUtil = new ApiUtil(httpClient, szConfiguration);
            int parsedPort = 0;
            var cicoEndpointRegistryAddress = registryHelper.GetRegistryValue("CICOEndpoint", String.Empty,
       "Software\\Obrotro\\StorageCenter");
            if (Uri.TryCreate(cicoEndpointRegistryAddress, UriKind.Absolute, out Uri uri))
            {
                parsedPort = uri.Port;
            }
            int port = parsedPort != 0 ? parsedPort : Constants.DEFAULT_PORT;
            // Counts the attempts left after an address conflict. Five conflicts in a row bring it
            // to 0 and end the loop; a success after four conflicts leaves it at 1.
            short retryAddressInUse = 5;
            do
            {
                try
                {
                    log.Info($"Trying to start CICO host service on port: {port}");
                    var baseAddress = new Uri($"net.tcp://localhost:{port}/Obrotro/StorageCenter/CICOService");
                    host = new ServiceHost(typeof(CICOHostService), baseAddress);
                    host.Open();
                    // Runs only after Open succeeds, so the registry never points at a port that
                    // failed to open.
                    SetEndpointRegistryAndPerformAction(registryHelper, apiUtil, "CICOEndpoint",
                        baseAddress.ToString());
                    log.Info($"CICO host service started at port: {port}");
                }
                catch (AddressAlreadyInUseException)
                {
                    // In a do-while, continue jumps to the loop condition, so the next pass uses
                    // the new random port.
                    port = GetRandomUnusedPort();
                    --retryAddressInUse;
                    continue;
                }
                catch (Exception e)
                {
                    log.Error($"exception: {e}");
                    throw;
                }

                // Reached only on success and leaves the loop without checking the counter.
                break;
            } while (retryAddressInUse > 0);

            if (retryAddressInUse == 0)
            {
                var msg = "Failed to start the CICO Host service. Unable to find an open port";
                log.Error(msg);
                throw new Exception(msg);
            }

            // Called only once the endpoint is open and its address recorded.
            SpawnBGThreads.Process(apiUtil);
        }

        private void SetEndpointRegistryAndPerformAction(IRegistryHelper registryHelper, IApiUtil apiUtil, string key, string val)
        {
            var currentValue = registryHelper.GetRegistryValue(key, String.Empty, "Software\\Obrotro\\StorageCenter");
            // Writing and the refresh request happen only when the address changed; a restart on
            // the same port does neither. The default String.Empty keeps currentValue from being
            // null when the key is missing.
            if(!currentValue.Equals(val))
            {
                registryHelper.SetRegistryValue(key, val, "Software\\Obrotro\\StorageCenter");
                log.Info($"Updated CICO Endpoint registry key: {key} with base address: {val}");
                apiUtil.MakeCicoEndpointRefreshRequestAsync("localhost");
                log.Info($"Called CICO Endpoint Refresh with the base address: {val}");
            }
        }

        protected override void OnStop()
        {
            log.Info("Enter");
            ReleaseAllLocks();
            log.Info("Exit");
        }

        protected override void OnShutdown()
        {
            log.Info("Enter");
            ReleaseAllLocks();
            log.Info("Exit");
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free loopback port. The listener is then stopped
        /// so that the port can be handed to ServiceHost.
        /// </summary>
        public static int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void ReleaseAllLocks()
        {
            try
            {
                // The host is still null if stop or shutdown comes while the service is still
                // polling for the flags, and in that case nothing is cleared.
                if (host != null)
                {
                    // Since this particular stop is during service restart we will just clear the lockinfo file, whole file handle is currently being preserved so that the same file
                    // can be used again once the service is restarted however it is again read only from CICO till a kill client request is made.
                    log.Info("Clearing all lockinfo files, whole file handle is kept by CICO service as this service is going to restart");
                    // Lock info files are cleared before the host closes.
                    CicoManager.GetInstance(null).RemoveAllLockInfoFiles();
                    host.Close();
                    log.Info("CICO host service stopped");
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to stop the service, Exception : {e}");
                // Rethrowing sends the failure on to OnStop or OnShutdown after it has been
                // logged.
                throw;
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = Service;
        }
    }

    [RunInstaller(true)]
    public class CICOServiceInstaller : System.Configuration.Install.Installer
    {
        public CICOServiceInstaller()
        {
            ServiceProcessInstaller spi = new ServiceProcessInstaller();
            ServiceInstaller si = new ServiceInstaller();
            // The service runs under the NetworkService account and starts automatically at boot.
            spi.Account = ServiceAccount.NetworkService;
            si.DisplayName = "MeldaRix CICO Service";
            si.Description = "MeldaRix Check-in Check-out Service";
            si.StartType = ServiceStartMode.Automatic;
            // Must match the Service constant that InitializeComponent assigns to ServiceName, or
            // the installed service won't match the running one.
            si.ServiceName = "CICOService";

            this.Installers.Add(spi);
            this.Installers.Add(si);
        }
    }
}

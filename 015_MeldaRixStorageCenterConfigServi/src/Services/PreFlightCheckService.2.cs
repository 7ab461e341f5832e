/*
 * Runs the pre-flight health checks for a StorageZones Controller and turns their results into
 * display text. Each check is keyed by a string such as "File", "QueueSDK" or "EncrSvcStatus".
 * GetConfigName gives the check's label, GetConfigStatus reduces it to one of three status codes,
 * and GetDetailedInformation gives the matching explanation. The network tests for the Restricted
 * Zones gateway, ICAP servers and Office Web Apps run as separate public methods, and the caller
 * passes their codes and descriptions into the status and detail methods. Windows service state
 * comes from ServiceController and WMI, monitoring results from the writable monitoring state, and
 * queue sizes from directories under the storage location.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.ServiceProcess;
using MeldaRix.Api.Client.Models.Health;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.StorageCenter.Libraries.AntiVirus.Entities;
using MeldaRix.StorageCenter.Libraries.AntiVirus.Icap;
using MeldaRix.Libraries.ScanService.ICAP;
using System.Collections.Generic;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models.EncryptionService;
using MeldaRix.StorageCenter.Common.Constants;
using MeldaRix.StorageCenter.DLPLibrary.Entities;
using MeldaRix.StorageCenter.DLPLibrary.Icap;
using MeldaRix.StorageCenter.ICAPLibrary.Icap;
using MeldaRix.StorageCenter.Common.Infrastructure.CrossPlatformQuery;
using System.Text;
using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// Contains the pre-flight checks of the StorageZones Controller
    /// </summary>
    public class PreFlightCheckService : IPreFlightCheckService
    {
        /// <summary>
        /// These three codes are the only values GetConfigStatus, the gateway and ICAP tests and
        /// GetStatusString produce, apart from an empty string for an unknown key. Callers compare
        /// against these exact strings; for example, GetDetailedInformation reports OWA as "OK"
        /// only when the code passed in equals SuccessStatusCode.
        /// </summary>
        private const string ErrorStatusCode = "zoneerror";
        private const string SuccessStatusCode = "zoneok";
        private const string WarningStatusCode = "zonewarn";

        /// <summary>
        /// Snapshot of the options taken once in the constructor and used only for proxy settings.
        /// The other checks re-read StorageCenterOptions through V6Config on every call, so a proxy
        /// change made after construction is not seen here, while URL and location changes are.
        /// </summary>
        private readonly StorageCenterOptions _scOptions;

        private readonly IOnPremiseWrapper _onPremiseWrapper;
        /// <summary>
        /// Persisted monitoring results read by the HeartBeat and CloudStorageUploaderServiceStatus
        /// checks; GetStatusMessage also reads the report and next-report times from it.
        /// </summary>
        private readonly IWritableOptions<MonitoringTaskState> _monitoringState;
        private readonly IApiHelper _apiHelper;

        private readonly ILogger<PreFlightCheckService> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="PreFlightCheckService" /> class.
        /// </summary>
        public PreFlightCheckService(IOptionsMonitor<StorageCenterOptions> scOptions, IOnPremiseWrapper onPremiseWrapper, IWritableOptions<MonitoringTaskState> monitoringState, IApiHelper apiHelper, ILogger<PreFlightCheckService> logger)
        {
            // CurrentValue is read once, so this instance keeps the option values that were
            // current when it was created.
            _scOptions = scOptions.CurrentValue;

            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException("onPremiseWrapper");

            _monitoringState = monitoringState;
            // Reloading here makes the monitoring values read by later checks reflect the stored
            // state at the time this instance is created.
            _monitoringState.Reload();

            _apiHelper = apiHelper ?? throw new ArgumentNullException("apiHelper");

            _logger = logger ?? throw new ArgumentNullException("logger");
        }

        /// <summary>
        /// Checks QueueSDK
        /// </summary>
        private string CheckQueueSdk()
        {
            // Returns exactly "OK" when the queue endpoint answers 200; every other outcome is
            // human-readable text. GetConfigStatus depends on that exact string, and
            // GetDetailedInformation shows the text as is.
            _logger.LogDebug("CheckQueueSDK - Enter");
            string status = string.Empty;
            string queueUrl = V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString();
            if (string.IsNullOrEmpty(queueUrl))
            {
                _logger.LogError("CheckQueueSDK - StorageZones Controller Not Configured");
                return "StorageZones Controller Not Configured";
            }

            try
            {
                // A URL without "queue.aspx" is rejected without sending any request, and the
                // returned message names the configured URL.
                if (!queueUrl.Contains("queue.aspx"))
                {
                    _logger.LogError("CheckQueueSDK - Queue SDK URI (" + queueUrl + ") seems to be not configured properly");
                    return "Queue SDK URI (" + queueUrl + ") seems to be not configured properly or the Registry value (HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Obrotro\\ConfigService\\queueSdkUri) seems to be corrupted";
                }

                Uri baseUri = new Uri(queueUrl);
                string stringUrl = string.Format("{0}://{1}{2}?op=list", baseUri.Scheme, baseUri.Host, baseUri.AbsolutePath);
                var request = (HttpWebRequest)WebRequest.Create(stringUrl);
                request.Method = "GET";
                // The request goes through the proxy only when one is configured; otherwise it
                // uses the default WebRequest proxy behaviour.
                if (_onPremiseWrapper.IsProxyConfigured())
                {
                    request.Proxy = _onPremiseWrapper.GetProxyObject(true);
                }

                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // HttpWebRequest.GetResponse throws WebException for error status codes, so most
                // failures reach the catch below; this else branch handles non-200 responses that
                // come back without an exception.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    status = "OK";
                }
                else
                {
                    status = "Failed to connect to " + stringUrl + "" + "StatusCode: (" + response.StatusCode + ") " + "StatusDescription: (" + response.StatusDescription + ")";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CheckQueueSDK Exception thrown.");
                // Connection, DNS, timeout and HTTP error failures all end here, and only the
                // exception message is returned; the full exception goes to the log.
                status = "Failed with Error:(" + ex.Message + ") @\n Check the LogFile for more details";
            }

            _logger.LogDebug("CheckQueueSDK - Exit");
            return status;
        }

        /// <summary>
        ///     Performs the RZ proxy service test.
        /// </summary>
        public RZProxyServiceTestResult RZProxyServiceTest()
        {
            try
            {
                var storageCenterUrl = V6Config.Get<StorageCenterOptions>().StorageCenterUrl;
                var request = (HttpWebRequest)WebRequest.Create(storageCenterUrl.TrimEnd('/') + "/ProxyService/v3/Capabilities");
                using var response = (HttpWebResponse) request.GetResponse();
                // GetResponse throws for HTTP error codes, so this branch only sees non-200
                // responses that completed without an exception.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return new RZProxyServiceTestResult
                    {
                        RZGatewayStatusCode = ErrorStatusCode,
                        RZGatewayStatusDescription = response.StatusDescription
                    };
                }
            }
            catch (Exception ex)
            {

                // Any exception becomes an error result whose description is the exception
                // message, so callers get a result object rather than an exception.
                var rzGatewayError = new RZProxyServiceTestResult
                {
                    RZGatewayStatusCode = ErrorStatusCode,
                    RZGatewayStatusDescription = ex.Message
                };
                return rzGatewayError;
            }
            // Reached only when the Capabilities request returned 200.
            var rzGatewaySuccess = new RZProxyServiceTestResult
            {
                RZGatewayStatusCode = SuccessStatusCode,
                RZGatewayStatusDescription = "Restricted Zones Gateway Service is running successfully."
            };
            return rzGatewaySuccess;
        }

        /// <summary>
        ///     Gets the name of the configuration.
        /// </summary>
        /// <param name="config">     The configuration. </param>
        public string GetConfigName(string config)
        {
            _logger.LogDebug("GetConfigName Enter");
            string name = string.Empty;
            _logger.LogDebug("GetConfigName for Config:" + config);
            // The keys match those handled by GetConfigStatus and GetDetailedInformation; an
            // unknown key leaves the name empty rather than throwing.
            switch (config)
            {
                case "File":
                    name = "Storage Location Access";
                    break;
                case "DeleteSvc":
                    name = "File Cleanup Service Status";
                    break;
                case "CopySvc":
                    name = "File Copy Service Status";
                    break;
                case "UploadSvc":
                    name = "File Upload Service Status";
                    break;
                case "ProxyEmailSvc":
                    name = "Restricted Zones Proxy Email Service Status";
                    break;
                case "RZProxySvc":
                    name = "Restricted Zones Gateway Status";
                    break;
                case "DLPService":
                    name = "DLP Integration Service Status";
                    break;
                case "DLPStatus":
                    name = "DLP ICAP Server Status";
                    break;
                case "AVService":
                    name = "Antivirus (ICAP) Integration Service Status";
                    break;
                case "AVStatus":
                    name = "Antivirus ICAP Server Status";
                    break;
                case "HeartBeat":
                    name = "StorageZones Controller Status";
                    break;
                case "MeldarixReachable":
                    name = "MeldaRix Connectivity from StorageZones Controller Website";
                    break;
                case "QueueSDK":
                    name = "Queue SDK Connectivity";
                    break;
                case "ConfigIntegrity":
                    name = "IIS User Account Configuration";
                    break;
                case "ProxyConfig":
                    name = "Proxy Configuration";
                    break;
                case "CloudStorageUploaderServiceStatus":
                    name = "MeldaRix Cloud Storage Uploader Service";
                    break;
                case "OWAServerStatus":
                    name = "Microsoft Office Web Apps Server Connectivity";
                    break;
                case "EncrSvcStatus":
                    name = "Encryption Service Status";
                    break;
            }
           _logger.LogDebug("GetConfigName Exit.");
            return name;
        }

        /// <summary>
        /// Gets the configuration status.
        /// </summary>
        /// <param name="config"> The configuration. </param>
        /// <param name="owaHealth">True if the OWA connectivity golden test is successful</param>
        public string GetConfigStatus(string config, string meldaRixUrl, string RZGatewayStatusCode, string DLPStatusCode, string AVStatusCode, bool owaHealth)
        {
            _logger.LogDebug("GetConfigStatus Enter");
            string status = string.Empty;
            _logger.LogDebug("GetConfigStatus for Config:" + config);
            // Any exception thrown by a check becomes ErrorStatusCode after logging. A key not
            // listed in the switch returns the empty string.
            try
            {
                switch (config)
                {
                    case "File":
                        // Check for permission
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            // An empty MeldaRix URL means the zone is not set up and gives a
                            // warning. A zone configured locally gets a real permission check, and
                            // any other setup is reported as success without touching the files.
                            status = WarningStatusCode;
                        }
                        else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Local))
                        {
                            status = _onPremiseWrapper.CheckFilePermissions(false) ? SuccessStatusCode : ErrorStatusCode;
                        }
                        else
                        {
                            status = SuccessStatusCode;
                        }
                        break;
                    case "DeleteSvc":
                        // IsServiceRunning absorbs its own errors, so a service that is missing or
                        // cannot be queried reports ErrorStatusCode rather than reaching the
                        // catch.
                        status = IsServiceRunning("SZC_FileDeleteService") ? SuccessStatusCode : ErrorStatusCode;
                        break;
                    case "CopySvc":
                        status = IsServiceRunning("SZC_FileCopyService") ? SuccessStatusCode : ErrorStatusCode;
                        break;
                    case "UploadSvc":
                        status = IsServiceRunning("SZC_ManagementService") ? SuccessStatusCode : ErrorStatusCode;
                        break;
                    case "ProxyEmailSvc":
                        // deprecated
                        status = SuccessStatusCode;
                        break;
                    case "DLPService":
                        status = IsServiceRunning("SZC_DLPScanService") ? SuccessStatusCode : ErrorStatusCode;
                        break;
                    case "AVService":
                        status = IsServiceRunning("SZC_AntivirusScanService") ? SuccessStatusCode : ErrorStatusCode;
                        break;
                    case "RZProxySvc":
                        // The gateway, DLP and AV codes are not computed here; the caller must run
                        // RZProxyServiceTest and IcapServerStatusTest first and pass in their
                        // status codes.
                        status = RZGatewayStatusCode;
                        break;
                    case "DLPStatus":
                        status = DLPStatusCode;
                        break;
                    case "AVStatus":
                        status = AVStatusCode;
                        break;
                    case "HeartBeat":
                        // The heartbeat result maps through GetStatusString: Ok gives success,
                        // Warning gives warning, and Error or Unknown give error.
                        status = GetStatusString(_monitoringState.Value.Status);
                        break;
                    case "MeldarixReachable":
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            status = WarningStatusCode;
                        }
                        else
                        {
                            // A successful connectivity check returns text that begins "OK (Last
                            // Attempt at ...", so the prefix test separates success from the
                            // failure texts.
                            status = CheckMeldaRixConnectivity("MeldarixReachable", meldaRixUrl).StartsWith("OK") ? SuccessStatusCode : ErrorStatusCode;
                        }
                        break;
                    case "CloudStorageUploaderServiceStatus":
                        status = GetStatusString(_monitoringState.Value.CloudUploaderStatusCheck);
                        break;
                    case "QueueSDK":
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            status = WarningStatusCode;
                        }
                        else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Local))
                        {
                            // An empty queue URL becomes a warning here, before CheckQueueSdk is
                            // called, so an unset URL shows as a warning rather than an error.
                            if (string.IsNullOrEmpty(V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString()))
                            {
                                status = WarningStatusCode;
                            }
                            else
                            {
                                // Only the exact string "OK" counts as success; any message from
                                // CheckQueueSdk maps to the error code.
                                status = CheckQueueSdk() == "OK" ? SuccessStatusCode : ErrorStatusCode;
                            }
                        }
                        else
                        {
                            status = SuccessStatusCode;
                        }
                        break;
                    case "ConfigIntegrity":
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            status = WarningStatusCode;
                        }
                        else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Local))
                        {
                            // Being able to read a non-empty zone secret is the test for this
                            // check; an empty or null secret gives the error code.
                            status = !string.IsNullOrEmpty(_onPremiseWrapper.GetZoneSecret()) ? SuccessStatusCode : ErrorStatusCode;
                        }
                        else
                        {
                            status = SuccessStatusCode;
                        }
                        break;
                    case "ProxyConfig":
                        // Proxy validity decides the code, and an invalid proxy is only a warning.
                        // The detail text for this key checks IsEnabled instead.
                        status = _scOptions.Proxy.IsValid() ? SuccessStatusCode : WarningStatusCode;
                        break;

                    case "OWAServerStatus":
                        // A warning appears only when preview is enabled but no Office Online
                        // Server URI is set. In every other case, including preview disabled, the
                        // owaHealth flag from the caller decides the code.
                        if (V6Config.Get<WopiServerOptions>().IsPreviewEnabled)
                        {
                            if (string.IsNullOrEmpty(V6Config.Get<WopiServerOptions>().OfficeOnlineServerUri?.ToString()))
                            {
                                status = WarningStatusCode;
                            }
                            else
                            {
                                status = owaHealth ? SuccessStatusCode : ErrorStatusCode;
                            }
                        }
                        else
                        {
                            status = owaHealth ? SuccessStatusCode : ErrorStatusCode;
                        }
                        break;
                    case "EncrSvcStatus":
                        status = IsServiceRunning("SZC_EncryptionService") ? SuccessStatusCode : ErrorStatusCode;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetConfigStatus Exception thrown.");
                status = ErrorStatusCode;
            }
            _logger.LogDebug("GetConfigStatus Exit.");
            return status;
        }

        /// <summary>
        /// Gets the name of the detailed information.
        /// </summary>
        /// <param name="config"> The configuration. </param>
        public string GetDetailedInformation(string config, string meldaRixUrl, string RZGatewayStatusDesc, string DLPStatusDesc, string AVStatusDesc, string OWAStatusCode)
        {
            _logger.LogDebug("GetDetailedInformation Enter");
            // This initial value is returned for a key not listed in the switch. The catch also
            // leaves it in place for a "Cannot open" InvalidOperationException on a key without a
            // friendly service name.
            string status = ErrorStatusCode;
            string serviceName = string.Empty;
            _logger.LogDebug("GetDetailedInformation for Config:" + config);
            try
            {
                string storageLocation = V6Config.Get<StorageCenterOptions>().StorageLocation;
                switch (config)
                {
                    case "File":

                        // Check for permission
                        bool filePermission = _onPremiseWrapper.CheckFilePermissions(false);

                        // The permission check above runs before the configuration test, so it
                        // executes even when the zone is not configured and its result is then
                        // ignored.
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            status = "StorageZones Controller Not Configured";
                        }
                        else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Local))
                        {
                            status = filePermission ? "Permissions OK" : "Check the Permission for the Network Share (" + storageLocation + ")";
                        }
                        else
                        {
                            status = "MeldaRix Data Not Configured";
                        }
                        break;
                    case "DeleteSvc":
                        // Gives "Running", or for a stopped service the WMI text with its status
                        // and account; errors come back as the exception message.
                        status = GetWindowsServiceStatus("SZC_FileDeleteService");
                        break;
                    case "CopySvc":
                        status = GetWindowsServiceStatus("SZC_FileCopyService");
                        break;
                    case "UploadSvc":
                        status = GetWindowsServiceStatus("SZC_ManagementService");
                        break;
                    case "ProxyEmailSvc":
                        status = "SMTP service has been removed";
                        break;
                    case "RZProxySvc":
                        // The gateway, DLP and AV descriptions come from the caller, which must
                        // have run the corresponding tests.
                        status = RZGatewayStatusDesc;
                        break;
                    case "DLPService":
                        status = GetWindowsServiceStatus("SZC_DLPScanService");
                        break;
                    case "DLPStatus":
                        status = DLPStatusDesc;
                        break;
                    case "AVService":
                        status = GetWindowsServiceStatus("SZC_AntivirusScanService");
                        break;
                    case "AVStatus":
                        status = AVStatusDesc;
                        break;
                    case "HeartBeat":
                        // The heartbeat message is shown together with the last report time and
                        // next check time, unless no result has been recorded.
                        status = GetStatusMessage(_monitoringState.Value.Status);
                        break;
                    case "MeldarixReachable":
                        // Unlike the status check, this passes an empty URL through, and
                        // CheckMeldaRixConnectivity then returns its own "Not Configured" or "OK"
                        // text.
                        status = CheckMeldaRixConnectivity("MeldarixReachable", meldaRixUrl);
                        break;
                    case "CloudStorageUploaderServiceStatus":
                        serviceName = "SZC_CloudStorageUploaderService";
                        ServiceController sc = new ServiceController(serviceName);
                        // When the uploader service is running, the monitoring message is shown.
                        // An empty message is replaced by a not-configured text that names the
                        // storage provider type when cloud storage is enabled.
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            status = GetStatusMessage(_monitoringState.Value.CloudUploaderStatusCheck);
                            if (string.IsNullOrEmpty(status))
                            {
                                status = "Cloud based object storage not configured";
                                if (_onPremiseWrapper.IsCloudStorageEnabled())
                                {
                                    status = $"{_onPremiseWrapper.GetStorageProviderType()} based object storage not configured";
                                }
                            }
                        }
                        else
                        {
                            // A service that is not running gets its ServiceController status plus
                            // the account it is configured to run under, read through WMI.
                            status = QueryWindowsServiceStatus(serviceName, sc.Status.ToString());
                        }

                        break;
                    case "QueueSDK":
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            status = "StorageZones Controller Not Configured";
                        }
                        else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Local))
                        {
                            status = CheckQueueSdk();
                        }
                        else
                        {
                            status = "MeldaRix Data Not Configured";
                        }
                        break;
                    case "ConfigIntegrity":
                        if (string.IsNullOrEmpty(meldaRixUrl))
                        {
                            status = "StorageZones Controller Not Configured";
                        }
                        else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Local))
                        {
                            // A readable zone secret is taken as proof that the controller runs
                            // under the account it was configured with; otherwise the text asks
                            // the user to confirm the account.
                            status = !string.IsNullOrEmpty(_onPremiseWrapper.GetZoneSecret()) ? "OK" : "Failed - Please confirm if the StorageZones Controller is running under the same user account, with which it's configured";
                        }
                        else
                        {
                            status = "MeldaRix Data Not Configured";
                        }
                        break;
                    case "ProxyConfig":
                        // A null proxy address is shown as "<empty>"; the enabled flag, not the
                        // validity check used for the status code, chooses between the two texts.
                        status = _scOptions.Proxy.IsEnabled ? "Proxy configured, ProxyAddress " + (_scOptions.Proxy.Address ?? "<empty>") : "Proxy Not Configured";
                        break;
                    case "OWAServerStatus":
                        // "OK" appears only when preview is enabled and the caller's OWA code is
                        // exactly SuccessStatusCode; a disabled preview always gives the
                        // connection failure text.
                        status = V6Config.Get<WopiServerOptions>().IsPreviewEnabled && OWAStatusCode == SuccessStatusCode ? "OK" : "Cannot connect to Microsoft Office Web Apps Server";
                        break;
                    case "EncrSvcStatus":
                        serviceName = "SZC_EncryptionService";
                        var sce = new ServiceController(serviceName);
                        if (sce.Status == ServiceControllerStatus.Running)
                        {
                            var encryptionTelemetryData = _apiHelper.GetZoneTelemetryData(V6Config.Get<StorageCenterOptions>().ZoneId);
                            // Processed is success plus failure. With 40 successes, 2 failures and
                            // 100 unencrypted files, the text is "Running, Processed 42 (Success -
                            // 40, Failure - 2) Out of 100"; a total of zero or less drops the "Out
                            // of" part.
                            var queuedCount = encryptionTelemetryData.SuccessFileCount + encryptionTelemetryData.FailureFileCount;
                            var totalCount = "";
                            if (encryptionTelemetryData.TotalNumberOfUnencryptedFiles > 0)
                            {
                                totalCount = $" Out of {encryptionTelemetryData.TotalNumberOfUnencryptedFiles}";
                            }
                            status = $"{sce.Status}, Processed {queuedCount} (Success - {encryptionTelemetryData.SuccessFileCount}, Failure - {encryptionTelemetryData.FailureFileCount}){totalCount}";
                        }
                        else
                        {
                            // When the encryption service is not running, no telemetry is
                            // requested and only the service status and account are shown.
                            status = QueryWindowsServiceStatus(serviceName, sce.Status.ToString());
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetDetailedInformation Exception thrown.");
                // An InvalidOperationException starting with "Cannot open" gets a permissions
                // message only for the five keys listed below. For any other key the status stays
                // ErrorStatusCode.
                if (ex is InvalidOperationException && ex.Message.StartsWith("Cannot open"))
                {
                    string serviceNameFriendly = string.Empty;
                    switch (config)
                    {
                        case "DeleteSvc":
                            serviceNameFriendly = "File Cleanup";
                            break;
                        case "CopySvc":
                            serviceNameFriendly = "File Copy";
                            break;
                        case "UploadSvc":
                            serviceNameFriendly = "Management";
                            break;
                        case "ProxyEmailSvc":
                            serviceNameFriendly = "Proxy Email";
                            break;
                        case "EncrSvcStatus":
                            serviceNameFriendly = "Encryption";
                            break;
                    }
                    if (!string.IsNullOrEmpty(serviceNameFriendly))
                    {
                        status = "Error getting status - MeldaRix " + serviceNameFriendly + " Service is running with a user account that doesn't have permissions to query the service status";
                    }
                }
                else
                {
                    // Any other exception is shown with its key and message, pointing the user to
                    // the log for the stack trace.
                    status = "Problem getting the Config Status for " + config + " Error:(" + ex.Message + ")" + Environment.NewLine + "Check the log file for more details";
                }
            }
            _logger.LogDebug("GetDetailedInformation Exit.");
            return status;
        }

        /// <summary>
        /// Fetches the queue file counts
        /// </summary>
        /// <returns> queue status count </returns>
        /// <param name="maxQueueDisplaySize"> max. No. of items to display in the UI </param>
        public string GetQueueStats(int maxQueueDisplaySize)
        {
            _logger.LogDebug("GetQueueStats - Enter.");
            // hardcoded queue directories
            var copyQueueDirectory = "17CC9C70-0486-4D5E-BD25-42C6F8074482";
            var deleteQueueDirectory = "97AB6A7A-19F3-42D9-8C3E-05FB306415D2";
            // Each queue lives in a fixed-name directory under "<StorageLocation>\Queue\". The
            // copy and delete queues are always reported, and the optional queues below only when
            // their directory exists.
            var optionalQueueTypes = new[]
            {
                new {Name="CloudStorageUploader Queue", Directory="8118EBBD-89F7-4B76-8DDA-9181AE9067F1"},
                new {Name="DLP Scan Queue", Directory="B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75"},
                new {Name="Antivirus Scan Queue", Directory="914DF171-825A-4E0A-B622-384C0778386F"},
                new {Name = "Encryption Queue", Directory = "F4B47A91-D32C-44EC-8FB5-E80D79A6B3C1" }
            };

            var queueBase = "Queue\\";
            // The result is array text for the UI, for example "[['Copy Queue', 4], ['Delete
            // Queue', 0], ['DLP Scan Queue', 12]]". Each count is capped at maxQueueDisplaySize.
            var builder = new StringBuilder("[");

            try
            {
                // get storage path
                string storageLocation = V6Config.Get<StorageCenterOptions>().StorageLocation;
                // An empty or whitespace storage location logs an error and produces "[]".
                if (!string.IsNullOrWhiteSpace(storageLocation))
                {
                    // Copy and delete are always listed; a missing directory counts as 0 because
                    // GetBoundedFileCountInDir checks that it exists first.
                    var copyQueueCount = GetBoundedFileCountInDir(System.IO.Path.Combine(storageLocation, queueBase, copyQueueDirectory), maxQueueDisplaySize);
                    builder.AppendFormat("['Copy Queue', {0}]", copyQueueCount);

                    var deleteQueueCount = GetBoundedFileCountInDir(System.IO.Path.Combine(storageLocation, queueBase, deleteQueueDirectory), maxQueueDisplaySize);
                    builder.AppendFormat(", ['Delete Queue', {0}]", deleteQueueCount);

                    // optional queues are only listed when their directory exists
                    foreach (var queueType in optionalQueueTypes)
                    {
                        var queuePath = System.IO.Path.Combine(storageLocation, queueBase, queueType.Directory);
                        if (System.IO.Directory.Exists(queuePath))
                        {
                            var queueCount = GetBoundedFileCountInDir(queuePath, maxQueueDisplaySize);
                            builder.AppendFormat(", ['{0}', {1}]", queueType.Name, queueCount);
                        }
                    }

                }
                else
                {
                    _logger.LogError("GetQueueStats - StorageLocation IsNullOrEmpty.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetQueueStats - Exception caught");
            }
            finally
            {
                // The closing bracket is added even after an exception, so a failure after the
                // copy queue still yields well-formed text such as "[['Copy Queue', 4]]".
                builder.Append("]");
            }

            var res = builder.ToString();
            _logger.LogDebug($"PreFlightCheck::GetQueueStats - Exit. Queue stats: {res}");

            return res;
        }

        /// <summary>
        /// Gets Proxy Email Service Stats
        /// </summary>
        public string GetProxyEmailServiceStats()
        {
            // Always returns an empty array in the same text format used by GetQueueStats.
            return "[]";
        }

        /// <summary>
        /// Tests connectivity to the ICAP server
        /// </summary>
        /// <returns> Tuple with status code and description </returns>
        public Tuple<string, string> IcapServerStatusTest(IcapFeatureType icapFeatureType = IcapFeatureType.DLP)
        {
            try
            {
                // DLP checks use the request-modification URL from the DLP options; every other
                // feature type uses the response-modification URL from the antivirus options.
                var serverUri = icapFeatureType == IcapFeatureType.DLP
                    ? V6Config.Get<DlpFileScanTaskOptions>().IcapReqModUrl
                    : V6Config.Get<AntivirusFileScanTaskOptions>().IcapRespModUrl;

                // A missing URL becomes an empty string, and new Uri("") throws
                // UriFormatException. An unconfigured server is therefore reported through the
                // catch as unreachable.
                serverUri ??= string.Empty;
                var serverUriForIcap = new Uri(serverUri);

                // Timeouts set to 30s and 60s
                var sendTimeout = TimeSpan.FromSeconds(30);
                var receiveTimeout = TimeSpan.FromSeconds(60);

                // The ICAP mode follows the feature type in the same way as the URL: ReqMod for
                // DLP and RespMod otherwise.
                MeldaRix.Libraries.ScanService.ICAP.IcapMode icapMode = icapFeatureType == IcapFeatureType.DLP ? MeldaRix.Libraries.ScanService.ICAP.IcapMode.ReqMod : MeldaRix.Libraries.ScanService.ICAP.IcapMode.RespMod;
                // Setting isSecure to false as this is not used while getting the icap provider version
                using (var icapClient = new MeldaRix.Libraries.ScanService.ICAP.IcapClient(serverUriForIcap, sendTimeout, receiveTimeout, false, null, "PUT", icapMode))
                {
                    // The provider version request serves only as a reachability probe and its
                    // value is discarded. Any exception, from construction, connection or the
                    // timeouts, returns the same error tuple, and the exception is not logged.
                    icapClient.GetIcapProviderVersion();
                    return Tuple.Create<string, string>(SuccessStatusCode, "ICAP server reachable");
                }
            }
            catch (Exception)
            {
                return Tuple.Create<string, string>(ErrorStatusCode, "Unable to reach ICAP server. Please check the ICAP configuration.");
            }
        }

        /// <summary>
        /// Gets the information from OWA discovery URL
        /// </summary>
        /// <param name="owaUrl"> OWA server fqdn url </param>
        public OWATestResult OWATestByLoadingHostingDiscovery(string owaUrl)
        {
            try
            {
                // The discovery path is appended to the URL as given, so the caller supplies the
                // server base URL.
                string hDiscoveryURL = owaUrl + "/hosting/discovery";
                _logger.LogDebug("OWATestByLoadingHostingDiscovery URL: " + hDiscoveryURL);

                var xDoc = _onPremiseWrapper.LoadXmlDoc(hDiscoveryURL);
                // A discovery document with at least one child node counts as a working server; a
                // document without children means the server answered but is not set up.
                if (xDoc.HasChildNodes)
                {
                    return new OWATestResult { OWAStatusCode = SuccessStatusCode, OWAStatusDescription = "OK", Success = true };
                }
                else
                {
                    return new OWATestResult { OWAStatusCode = ErrorStatusCode, OWAStatusDescription = "Issue with Microsoft Office Web Apps Server Setup/Farm", Success = false };
                }
            }
            catch (System.Xml.XmlException xmlEx)
            {
                // An XmlException means the discovery content could not be loaded as XML. Every
                // other exception is reported as a network problem.
                _logger.LogError(xmlEx, "WebException in OWATestByLoadingHostingDiscovery");
                return new OWATestResult { OWAStatusCode = ErrorStatusCode, OWAStatusDescription = "Failed to load the Microsoft Office Web Apps Server discovery URL" , Success = false};
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in OWATestByLoadingHostingDiscovery");
                return new OWATestResult { OWAStatusCode = ErrorStatusCode, OWAStatusDescription = "Network connectivity issues", Success = false };
            }
        }

        /// <summary>
        /// Determines if a service is running
        /// </summary>
        private bool IsServiceRunning(string serviceName)
        {
            try
            {
                // The controller is disposed after the one status read. Any exception, including
                // one for a service that is not installed, returns false.
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     Checks the meldarix connectivity.
        /// </summary>
        /// <param name="configType">   Type of the configuration.</param>
        private string CheckMeldaRixConnectivity(string configType, string meldaRixUrl)
        {
            _logger.LogDebug("CheckMeldaRixConnectivity - Enter");
            string status = string.Empty;
            string statusDateTime = string.Empty;
            try
            {
                // An empty URL sets the status but does not return, so reachability is still
                // tested. If MeldaRix is reachable, "OK" replaces the message; if not, the
                // non-empty status skips the failure block and "Not Configured" is returned.
                if (string.IsNullOrEmpty(meldaRixUrl))
                {
                    _logger.LogError("CheckMeldaRixConnectivity - StorageZones Controller Not Configured");
                    status = "StorageZones Controller Not Configured";
                }

                statusDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (_onPremiseWrapper.IsMeldaRixReachable())
                {
                    status = "OK (Last Attempt at " + statusDateTime + ")";
                }

                if (string.IsNullOrEmpty(status))
                {
                    _logger.LogError("CheckMeldaRixConnectivity - Failed to connect to MeldaRix");
                    var baseUrl = new Uri(meldaRixUrl);
                    status = "Failed to connect to " + "https://" + baseUrl.Host;
                    // statusDateTime has always been set by this point, so the attempt time is
                    // always appended.
                    if (!string.IsNullOrEmpty(statusDateTime))
                    {
                        status = status + " \t, Last Attempt was at " + statusDateTime;
                    }

                    if (_scOptions.Proxy.IsEnabled)
                    {
                        status += "\t; Check your Proxy configuration";
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CheckMeldaRixConnectivity Exception thrown.");
                status = "Failed with Error:(" + ex.Message + ") @\n Check the LogFile for more details";
            }

            _logger.LogDebug("CheckMeldaRixConnectivity - Exit");
            return status;
        }

        /// <summary>
        ///     Gets the status of a Windows Service.
        /// </summary>
        /// <param name="serviceName">  Name of the service.</param>
        private string GetWindowsServiceStatus(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                // A running service returns just "Running". Any other state returns the WMI text
                // with the account, and constructor or status errors return the exception message.
                return sc.Status == ServiceControllerStatus.Running ? sc.Status.ToString() : QueryWindowsServiceStatus(serviceName, sc.Status.ToString());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        ///     Queries the static status of the given service from Service Conrol Manager.
        /// </summary>
        /// <param name="serviceControllerStatus">The running state of the service queried via ServiceController</param>
        private string QueryWindowsServiceStatus(string serviceName, string serviceControllerStatus)
        {
            try
            {
                string winServiceInfo = string.Empty;
                // Backslashes are doubled before quotes are escaped, so the backslash added in
                // front of a quote is not doubled again: "a\b'c" becomes "a\\b\'c" inside the WQL
                // string literal.
                string escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (
                    ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher(new SelectQuery("select name, startname from Win32_Service where name = '" + escapedServiceName + "'")))
                {
                    // If several rows match, the last one wins. No match returns an empty string.
                    foreach (ManagementObject service in searcher.Get())
                    {
                        winServiceInfo = string.Format("Status:({0}) Configured to Run with User Account({1})", serviceControllerStatus, service["startname"]);
                    }
                }

                return winServiceInfo;
            }
            catch (Exception ex)
            {
                // WMI failures are returned as the exception message, so callers always get
                // displayable text.
                return ex.Message;
            }
        }

        /// <summary>
        ///     Gets the queue size
        /// </summary>
        /// <param name="maxQueueDisplaySize">No. of items to take more than and log if the count matches/exceeds. This
        ///     is to reduce processing when there are large No. of items that's unecessary
        /// </param>
        /// <returns>Count of only a few items in the Queue</returns>
        private int GetBoundedFileCountInDir(string dirpath, int maxQueueDisplaySize, bool checkExists = true)
        {
            // Only top-level files are enumerated and enumeration stops after maxItems. With a
            // limit of 100, a directory with 250 files returns 100 and logs a warning. When
            // checkExists is false, a missing directory makes EnumerateFiles throw to the caller
            // instead of giving 0.
            int maxItems = maxQueueDisplaySize;

            // if checkExists is set to false, do not check if the dir exists speeding up the execution - we don't care
            var __count = (!checkExists || System.IO.Directory.Exists(dirpath)) ?
                System.IO.Directory.EnumerateFiles(dirpath).Take(maxItems).Count() : 0;

            // The warning also fires when the count exactly equals the limit, and with a limit of
            // zero every call returns 0 and warns.
            if (__count >= maxItems)
            {
                _logger.LogWarning($"PreFlightCheck.{nameof(GetBoundedFileCountInDir)}('{dirpath}') More than {maxItems} items present in dir. Check queue processing");
            }

            return __count;
        }

        /// <summary>
        ///     Gets the status text using the passed in MonitoringStatus
        /// </summary>
        private string GetStatusString(MeldaRix.StorageCenter.Common.Configuration.MonitoringStatus mStatus)
        {
            // Unknown is treated like Error, so a check with no known outcome shows as a failure
            // rather than a warning.
            switch (mStatus.Result)
            {
                case MonitoringResult.Warning:
                    return WarningStatusCode;
                case MonitoringResult.Unknown:
                    return ErrorStatusCode;
                case MonitoringResult.Error:
                    return ErrorStatusCode;
                case MonitoringResult.Ok:
                    return SuccessStatusCode;
            }

            // Any enum value not handled above is reported as a warning.
            return WarningStatusCode;
        }

        /// <summary>
        ///     Normalizes the monitoring information into a user-friendly string to display on the PreflightCheck UI, used by
        ///     "HeartBeat" and "CloudStorageUploader" service lines.
        /// </summary>
        private string GetStatusMessage(MeldaRix.StorageCenter.Common.Configuration.MonitoringStatus mStatus)
        {
            // just the message when no reporting has yet happened
            if (mStatus.Result == default(MonitoringResult))
            {
                // The report and next-check times appended below come from the shared monitoring
                // state, not from mStatus, so the heartbeat and cloud uploader lines always show
                // the same times.
                return mStatus.Message;
            }

            // message + reporting statistics
            return $"{mStatus.Message} (Reported at: {_monitoringState.Value.ReportedAt:yyyy-MM-dd HH:mm:ss}, Next Check: {_monitoringState.Value.NextReportAt:yyyy-MM-dd HH:mm:ss})";
        }
    } // end of class
} // end of namespace

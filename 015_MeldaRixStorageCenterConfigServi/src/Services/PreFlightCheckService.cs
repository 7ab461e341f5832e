/*
 * Runs the pre-flight health checks behind string keys such as "File", "HeartBeat" or "QueueSDK".
 * Each key yields a display label from GetConfigName, a status code of zoneok, zonewarn or
 * zoneerror from GetConfigStatus, and a readable detail from GetDetailedInformation. The checks
 * read Windows service state, monitoring state reloaded once in the constructor, the on-premise
 * wrapper and live HTTP, ICAP and discovery probes. For the RZProxySvc, DLPStatus, AVStatus and
 * OWAServerStatus keys the status methods do not probe anything themselves. They take codes and
 * descriptions as arguments, which match what RZProxyServiceTest, IcapServerStatusTest and the
 * discovery tests return. Discovery URLs are validated against DNS, the proxy in effect and
 * trusted hosts before any load. Every failure becomes an OWATestResult message rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.ScanService.ICAP;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

// ReSharper disable once CheckNamespace
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;

public class PreFlightCheckService : IPreFlightCheckService
{
    /// <summary>
    /// Callers compare against these exact strings, so changing one changes what every caller sees.
    /// For example, GetDetailedInformation compares its OWAStatusCode argument with
    /// SuccessStatusCode.
    /// </summary>
    private const string ErrorStatusCode = "zoneerror";
    private const string SuccessStatusCode = "zoneok";
    private const string WarningStatusCode = "zonewarn";

    /// <summary>
    /// Holds the options value returned by CurrentValue at construction, not the monitor. Proxy and
    /// trusted-host settings read through this field are therefore not re-read per call, unlike the
    /// V6Config.Get reads used elsewhere in this class.
    /// </summary>
    private readonly StorageCenterOptions _scOptions;
    private readonly IOnPremiseWrapper _onPremiseWrapper;
    private readonly IWritableOptions<MonitoringTaskState> _monitoringState;
    private readonly IApiHelper _apiHelper;
    private readonly ILogger<PreFlightCheckService> _logger;
    /// <summary>
    /// Both hooks are passed to UrlValidator.ValidateForApproval in LoadDiscoveryXml. Substitutes
    /// can be supplied through the constructor; otherwise DNS lookup and the HttpClient default
    /// proxy are used.
    /// </summary>
    private readonly Func<string, IPAddress[]> _addressResolver;
    private readonly Func<IWebProxy?> _systemProxyResolver;

    public PreFlightCheckService(IOptionsMonitor<StorageCenterOptions> scOptions, IOnPremiseWrapper onPremiseWrapper,
        IWritableOptions<MonitoringTaskState> monitoringState, IApiHelper apiHelper, ILogger<PreFlightCheckService> logger, Func<string, IPAddress[]>? addressResolver = null, Func<IWebProxy?>? systemProxyResolver = null)
    {
        _scOptions = scOptions.CurrentValue;
        _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
        _monitoringState = monitoringState;
        // Reloads the monitoring state once, here. The HeartBeat and
        // CloudStorageUploaderServiceStatus checks and GetStatusMessage later read
        // _monitoringState.Value without reloading it.
        _monitoringState.Reload();
        _apiHelper = apiHelper ?? throw new ArgumentNullException(nameof(apiHelper));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _addressResolver = addressResolver ?? Dns.GetHostAddresses;
        _systemProxyResolver = systemProxyResolver ?? (() => HttpClient.DefaultProxy);
    }

    /// <summary>
    /// Returns exactly "OK" only when the list request answers 200, and a descriptive failure text
    /// otherwise. GetConfigStatus maps this by exact comparison with "OK", while
    /// GetDetailedInformation shows the text as is.
    /// </summary>
    private string CheckQueueSdk()
    {
        _logger.LogDebug("CheckQueueSDK - Enter");
        var result = "";
        // The queue URL is read per call through V6Config rather than from the _scOptions
        // snapshot.
        var zoneUri = V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString();
        if (string.IsNullOrEmpty(zoneUri))
        {
            _logger.LogError("CheckQueueSDK - StorageZones Controller Not Configured");
            return "StorageZones Controller Not Configured";
        }

        try
        {
            // The check is a case-sensitive substring test, and no request is sent when it fails.
            // A URL without "queue.aspx" returns the misconfiguration message directly.
            if (!zoneUri.Contains("queue.aspx"))
            {
                _logger.LogError($"CheckQueueSDK - Queue SDK URI ({zoneUri}) seems to be not configured properly");
                return
                    $"Queue SDK URI ({zoneUri}) seems to be not configured properly or the Registry value (HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Obrotro\\ConfigService\\queueSdkUri) seems to be corrupted";
            }

            // Setting Query replaces any existing query string. For example, ".../queue.aspx?x=1"
            // is requested as ".../queue.aspx?op=list".
            var uriBuilder = new UriBuilder(QueueHttpTransport.ValidateUri(zoneUri)) {Query = "op=list"};
            var listMessagesUri = uriBuilder.Uri.AbsoluteUri;

            var request = QueueHttpTransport.CreateRequest(listMessagesUri);
            request.Method = "GET";

            // HttpWebRequest.GetResponse throws WebException for error statuses, so those arrive
            // at the catch below. The else branch only handles statuses returned without an
            // exception.
            using (var response = (HttpWebResponse) request.GetResponse())
            {
                // Any exception thrown here is turned into the "Failed with Error" text by the
                // catch, so the result is never "OK" in that case.
                QueueHttpTransport.ThrowIfRedirect(response);
                if (response.StatusCode == HttpStatusCode.OK)
                    result = "OK";
                else
                    result =
                        $"Failed to connect to {listMessagesUri}StatusCode: ({response.StatusCode}) StatusDescription: ({response.StatusDescription})";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CheckQueueSDK Exception thrown.");
            // This text does not start with "OK", so GetConfigStatus maps it to zoneerror.
            result = "Failed with Error:(" + ex.Message + ") @\n Check the LogFile for more details";
        }

        _logger.LogDebug("CheckQueueSDK - Exit");
        return result;
    }

    /// <summary>
    /// Probes the Capabilities endpoint under StorageCenterUrl. It returns zoneok with a fixed
    /// message on 200, and zoneerror with the status description or exception message otherwise.
    /// These are the kind of code and description that GetConfigStatus and GetDetailedInformation
    /// accept for the RZProxySvc key.
    /// </summary>
    public RZProxyServiceTestResult RZProxyServiceTest()
    {
        try
        {
            // TrimEnd removes every trailing slash, so the base URL joins the path with exactly
            // one slash however many slashes it ended with.
            var request =
                WebRequest.Create(
                    $"{V6Config.Get<StorageCenterOptions>().StorageCenterUrl.TrimEnd('/')}/ProxyService/v3/Capabilities");
            // Error statuses make GetResponse throw, so they reach the catch below and report
            // ex.Message. The non-OK branch covers statuses that come back without an exception.
            var response = (HttpWebResponse) request.GetResponse();

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new RZProxyServiceTestResult {RZGatewayStatusCode = ErrorStatusCode, RZGatewayStatusDescription = response.StatusDescription};
            }

            return new RZProxyServiceTestResult
            {
                RZGatewayStatusCode = SuccessStatusCode,
                RZGatewayStatusDescription = "Restricted Zones Gateway Service is running successfully."
            };
        }
        catch (Exception ex)
        {
            return new RZProxyServiceTestResult {RZGatewayStatusCode = ErrorStatusCode, RZGatewayStatusDescription = ex.Message};
        }
    }

    /// <summary>
    /// Maps a check key to its display label. The keys are the same set handled by GetConfigStatus
    /// and GetDetailedInformation.
    /// </summary>
    public string GetConfigName(string config)
    {
        _logger.LogDebug("GetConfigName Enter");

        var result = string.Empty;
        _logger.LogDebug("GetConfigName for Config:" + config);

        // The switch is case-sensitive and has no default, so an unknown key such as "file"
        // returns an empty string.
        switch (config)
        {
            case "File":
                result = "Storage Location Access";
                break;
            case "DeleteSvc":
                result = "File Cleanup Service Status";
                break;
            case "CopySvc":
                result = "File Copy Service Status";
                break;
            case "UploadSvc":
                result = "File Upload Service Status";
                break;
            case "ProxyEmailSvc":
                result = "Restricted Zones Proxy Email Service Status";
                break;
            case "RZProxySvc":
                result = "Restricted Zones Gateway Status";
                break;
            case "DLPService":
                result = "DLP Integration Service Status";
                break;
            case "DLPStatus":
                result = "DLP ICAP Server Status";
                break;
            case "AVService":
                result = "Antivirus (ICAP) Integration Service Status";
                break;
            case "AVStatus":
                result = "Antivirus ICAP Server Status";
                break;
            case "HeartBeat":
                result = "StorageZones Controller Status";
                break;
            case "MeldarixReachable":
                result = "MeldaRix Connectivity from StorageZones Controller Website";
                break;
            case "QueueSDK":
                result = "Queue SDK Connectivity";
                break;
            case "ConfigIntegrity":
                result = "IIS User Account Configuration";
                break;
            case "ProxyConfig":
                result = "Proxy Configuration";
                break;
            case "CloudStorageUploaderServiceStatus":
                result = "MeldaRix Cloud Storage Uploader Service";
                break;
            case "OWAServerStatus":
                result = "Document Preview Server Connectivity";
                break;
            case "EncrSvcStatus":
                result = "Encryption Service Status";
                break;
        }

        _logger.LogDebug("GetConfigName Exit.");
        return result;
    }

    /// <summary>
    /// Returns the passed-in code unchanged for RZProxySvc, DLPStatus and AVStatus, so a null
    /// argument returns null. An unknown key returns an empty string, and any exception from a
    /// check returns zoneerror.
    /// </summary>
    public string GetConfigStatus(string config, string? meldaRixUrl, string? RZGatewayStatusCode, string? DLPStatusCode,
        string? AVStatusCode, bool owaHealth)
    {
        _logger.LogDebug("GetConfigStatus Enter");

        var result = string.Empty;
        _logger.LogDebug("GetConfigStatus for Config:" + config);

        try
        {
            switch (config)
            {
                case "File":
                    // Pattern shared by several keys: an empty URL gives a warning, a zone not
                    // configured for Meldarix passes as not applicable, and only otherwise is the
                    // real check run.
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = WarningStatusCode;
                    else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Meldarix))
                    {
                        result = _onPremiseWrapper.CheckFilePermissions(false)
                            ? SuccessStatusCode
                            : ErrorStatusCode;
                    }
                    else
                        result = SuccessStatusCode;
                    break;
                case "DeleteSvc":
                    // IsServiceRunning returns false when the service is missing or cannot be
                    // queried, so those cases give zoneerror without reaching the catch.
                    result = IsServiceRunning("SZC_FileDeleteService") ? SuccessStatusCode : ErrorStatusCode;
                    break;
                case "CopySvc":
                    result = IsServiceRunning("SZC_FileCopyService") ? SuccessStatusCode : ErrorStatusCode;
                    break;
                case "UploadSvc":
                    result = IsServiceRunning("SZC_ManagementService") ? SuccessStatusCode : ErrorStatusCode;
                    break;
                case "ProxyEmailSvc": //SMTP service has been removed
                    result = SuccessStatusCode;
                    break;
                case "DLPService":
                    result = IsServiceRunning("SZC_DLPScanService") ? SuccessStatusCode : ErrorStatusCode;
                    break;
                case "AVService":
                    result = IsServiceRunning("SZC_AntivirusScanService") ? SuccessStatusCode : ErrorStatusCode;
                    break;
                case "RZProxySvc":
                    result = RZGatewayStatusCode;
                    break;
                case "DLPStatus":
                    result = DLPStatusCode;
                    break;
                case "AVStatus":
                    result = AVStatusCode;
                    break;
                case "HeartBeat":
                    // GetStatusString maps Ok to zoneok, Fail and Exception to zoneerror, and
                    // anything else to zonewarn.
                    result = GetStatusString(_monitoringState.Value.Status);
                    break;
                case "MeldarixReachable":
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = WarningStatusCode;
                    else
                    {
                        var meldaRixConnectionStatus =
                            CheckMeldaRixConnectivity("MeldarixReachable", meldaRixUrl);
                        // Only the reachable branch of CheckMeldaRixConnectivity returns text
                        // starting "OK"; every failure text counts as an error.
                        result = meldaRixConnectionStatus.StartsWith("OK") ? SuccessStatusCode : ErrorStatusCode;
                    }

                    break;
                case "CloudStorageUploaderServiceStatus":
                    result = GetStatusString(_monitoringState.Value.CloudUploaderStatusCheck);
                    break;
                case "QueueSDK":
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = WarningStatusCode;
                    else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Meldarix))
                    {
                        // A configured zone with a blank queue URL gives a warning. Without this
                        // branch, CheckQueueSdk would return "StorageZones Controller Not
                        // Configured", which is not "OK" and would map to zoneerror.
                        if (string.IsNullOrEmpty(V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString()))
                            result = WarningStatusCode;
                        else
                            result = (CheckQueueSdk() == "OK") ? SuccessStatusCode : ErrorStatusCode;
                    }
                    else
                        result = SuccessStatusCode;

                    break;
                case "ConfigIntegrity":
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = WarningStatusCode;
                    else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Meldarix))
                        result = !string.IsNullOrEmpty(_onPremiseWrapper.GetZoneSecret()) ? SuccessStatusCode : ErrorStatusCode;
                    else
                        result = SuccessStatusCode;
                    break;
                case "ProxyConfig":
                    // An invalid proxy configuration is only a warning, never an error.
                    result = _scOptions.Proxy.IsValid() ? SuccessStatusCode : WarningStatusCode;
                    break;
                case "OWAServerStatus":
                    // The early warning applies only when preview is enabled and the server URI is
                    // blank. In every other case, including preview disabled, the result comes
                    // from owaHealth: preview disabled with owaHealth false gives zoneerror.
                    if (V6Config.Get<WopiServerOptions>().IsPreviewEnabled)
                    {
                        if (string.IsNullOrEmpty(V6Config.Get<WopiServerOptions>().OfficeOnlineServerUri?.ToString()))
                        {
                            result = WarningStatusCode;
                            break;
                        }
                    }

                    result = owaHealth ? SuccessStatusCode : ErrorStatusCode;
                    break;
                case "EncrSvcStatus":
                    result = IsServiceRunning("SZC_EncryptionService") ? SuccessStatusCode : ErrorStatusCode;
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetConfigStatus Exception thrown.");
            result = ErrorStatusCode;
        }

        _logger.LogDebug("GetConfigStatus Exit.");
        return result;
    }

    /// <summary>
    /// Builds the readable text that goes with GetConfigStatus for the same key. result starts as
    /// ErrorStatusCode, so an unknown key returns the string "zoneerror" rather than an empty
    /// string.
    /// </summary>
    public string GetDetailedInformation(string config, string? meldaRixUrl, string? RZGatewayStatusDesc,
        string? DLPStatusDesc, string? AVStatusDesc, string? OWAStatusCode)
    {
        _logger.LogDebug("GetDetailedInformation Enter");

        var result = ErrorStatusCode;
        var serviceName = string.Empty;
        _logger.LogDebug("GetDetailedInformation for Config:" + config);

        try
        {
            // This value is read before the switch, so an exception while reading it makes every
            // key fall into the catch. Only the File case uses it.
            var nwLocation = V6Config.Get<StorageCenterOptions>().StorageLocation;
            switch (config)
            {
                case "File":
                    // The permission check runs before the URL and configuration tests, so it runs
                    // even when the text below ignores its outcome.
                    var status = _onPremiseWrapper.CheckFilePermissions(false);
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = "StorageZones Controller Not Configured";
                    else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Meldarix))
                        result = status
                            ? "Permissions OK"
                            : $"Check the Permission for the Network Share ({nwLocation})";
                    else
                        result = "MeldaRix Data Not Configured";
                    break;
                case "DeleteSvc":
                    result = GetWindowsServiceStatus("SZC_FileDeleteService");
                    break;
                case "CopySvc":
                    result = GetWindowsServiceStatus("SZC_FileCopyService");
                    break;
                case "UploadSvc":
                    result = GetWindowsServiceStatus("SZC_ManagementService");
                    break;
                case "ProxyEmailSvc":
                    result = "SMTP service has been removed";
                    break;
                case "RZProxySvc":
                    result = RZGatewayStatusDesc;
                    break;
                case "DLPService":
                    result = GetWindowsServiceStatus("SZC_DLPScanService");
                    break;
                case "DLPStatus":
                    result = DLPStatusDesc;
                    break;
                case "AVService":
                    result = GetWindowsServiceStatus("SZC_AntivirusScanService");
                    break;
                case "AVStatus":
                    result = AVStatusDesc;
                    break;
                case "HeartBeat":
                    result = GetStatusMessage(_monitoringState.Value.Status);
                    break;
                case "MeldarixReachable":
                    // The URL may be null or empty here; CheckMeldaRixConnectivity handles that
                    // case itself.
                    result = CheckMeldaRixConnectivity("MeldarixReachable", meldaRixUrl);
                    break;
                case "CloudStorageUploaderServiceStatus":
                    serviceName = "SZC_CloudStorageUploaderService";
                    // For a running service, the monitoring message is shown if it is non-empty.
                    // Otherwise a fallback text is used, refined by the provider type when cloud
                    // storage is enabled: an empty message with provider type X gives "X based
                    // object storage not configured". A stopped service shows the WMI account
                    // description instead.
                    var service = new ServiceController(serviceName);
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        result = GetStatusMessage(_monitoringState.Value.CloudUploaderStatusCheck);
                        if (!string.IsNullOrEmpty(result))
                            break;
                        result = "Cloud based object storage not configured";
                        if (!_onPremiseWrapper.IsCloudStorageEnabled())
                            break;

                        result =
                            $"{_onPremiseWrapper.GetStorageProviderType()} based object storage not configured";
                    }
                    else
                        result = QueryWindowsServiceStatus(serviceName, service.Status.ToString());

                    break;
                case "QueueSDK":
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = "StorageZones Controller Not Configured";
                    else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Meldarix))
                        result = CheckQueueSdk();
                    else
                        result = "MeldaRix Data Not Configured";
                    break;
                case "ConfigIntegrity":
                    if (string.IsNullOrEmpty(meldaRixUrl))
                        result = "StorageZones Controller Not Configured";
                    else if (_onPremiseWrapper.IsStorageCenterConfigured(ConfigServerType.Meldarix))
                        result = !string.IsNullOrEmpty(_onPremiseWrapper.GetZoneSecret())
                            ? "OK"
                            : "Failed - Please confirm if the StorageZones Controller is running under the same user account, with which it's configured";
                    else
                        result = "MeldaRix Data Not Configured";
                    break;
                case "ProxyConfig":
                    // A null Address is shown as "<empty>". When the proxy is disabled the text is
                    // just "Proxy Not Configured".
                    result = @"Proxy " + (_scOptions.Proxy.IsEnabled
                        ? "configured, ProxyAddress " + (_scOptions.Proxy.Address ?? "<empty>")
                        : "Not Configured");
                    break;
                case "OWAServerStatus":
                    // Unlike GetConfigStatus, a disabled preview always gives the failure text
                    // here, even when OWAStatusCode is zoneok.
                    result = (V6Config.Get<WopiServerOptions>().IsPreviewEnabled && OWAStatusCode == SuccessStatusCode)
                        ? "OK"
                        : "Cannot connect to Document Preview Server";
                    break;
                case "EncrSvcStatus":
                    serviceName = "SZC_EncryptionService";
                    var encService = new ServiceController(serviceName);
                    if (encService.Status == ServiceControllerStatus.Running)
                    {
                        // processed is the sum of the success and failure counts. With 8
                        // successes, 2 failures and 20 unencrypted files the text is "Running,
                        // Processed 10 (Success - 8, Failure - 2) Out of 20". A total of zero or
                        // less omits the " Out of" part.
                        var zoneCountData = _apiHelper.GetZoneTelemetryData(V6Config.Get<StorageCenterOptions>().ZoneId);
                        var processed = zoneCountData.SuccessFileCount + zoneCountData.FailureFileCount;
                        var totalFilesDetails = "";
                        if (zoneCountData.TotalNumberOfUnencryptedFiles > 0)
                        {
                            totalFilesDetails = $" Out of {zoneCountData.TotalNumberOfUnencryptedFiles}";
                        }

                        result =
                            $"{encService.Status}, Processed {processed} (Success - {zoneCountData.SuccessFileCount}, Failure - {zoneCountData.FailureFileCount}){totalFilesDetails}";
                    }
                    else
                        result = QueryWindowsServiceStatus(serviceName, encService.Status.ToString());

                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetDetailedInformation Exception thrown.");
            // ServiceController raises InvalidOperationException when it cannot open a service,
            // which is what this message check targets. GetWindowsServiceStatus catches its own
            // exceptions, so this branch is reached mainly from direct ServiceController use such
            // as the EncrSvcStatus case.
            if (ex is InvalidOperationException && ex.Message.StartsWith("Cannot open"))
            {
                var displayPulseMessage = string.Empty;
                switch (config)
                {
                    case "DeleteSvc":
                        displayPulseMessage = "File Cleanup";
                        break;
                    case "CopySvc":
                        displayPulseMessage = "File Copy";
                        break;
                    case "UploadSvc":
                        displayPulseMessage = "Management";
                        break;
                    case "ProxyEmailSvc":
                        displayPulseMessage = "Proxy Email";
                        break;
                    case "EncrSvcStatus":
                        displayPulseMessage = "Encryption";
                        break;
                }

                // Keys without a label here leave result as it was when the exception was thrown,
                // which is "zoneerror" if nothing had been assigned yet.
                if (!string.IsNullOrEmpty(displayPulseMessage))
                    result =
                        $"Error getting status - MeldaRix {displayPulseMessage} Service is running with a user account that doesn't have permissions to query the service status";
            }
            else
                result =
                    $"Problem getting the Config Status for {config} Error:({ex.Message}){Environment.NewLine}Check the log file for more details";
        }

        _logger.LogDebug("GetDetailedInformation Exit.");
        return result;
    }

    /// <summary>
    /// Builds a nested list literal such as "[['Copy Queue', 3], ['Delete Queue', 0]]". Each count
    /// is capped at maxQueueDisplaySize. The copy and delete entries are always written when
    /// StorageLocation is set, because a missing folder counts as 0. The other queues appear only
    /// when their folder exists, and a blank location gives "[]".
    /// </summary>
    public string GetQueueStats(int maxQueueDisplaySize)
    {
        _logger.LogDebug("GetQueueStats - Enter.");

        var queuestats = new StringBuilder("[");
        try
        {
            var nwLocation = V6Config.Get<StorageCenterOptions>().StorageLocation;

            if (!string.IsNullOrWhiteSpace(nwLocation))
            {
                var queueFolder = "Queue";

                var copyQdir = Path.Combine(nwLocation, queueFolder, "17CC9C70-0486-4D5E-BD25-42C6F8074482");
                var copyQueueSize = GetBoundedFileCountInDir(copyQdir, maxQueueDisplaySize);
                // The first entry has no leading comma and every later one starts with ", ", so
                // the copy entry must stay first for the list to stay well formed.
                queuestats.AppendFormat("['Copy Queue', {0}]", copyQueueSize);
                var deleteQdir = Path.Combine(nwLocation, queueFolder, "97AB6A7A-19F3-42D9-8C3E-05FB306415D2");
                var deleteQueueSize = GetBoundedFileCountInDir(deleteQdir, maxQueueDisplaySize);
                queuestats.AppendFormat(", ['Delete Queue', {0}]", deleteQueueSize);

                var uploadQdir = Path.Combine(nwLocation, queueFolder, "8118EBBD-89F7-4B76-8DDA-9181AE9067F1");
                if (Directory.Exists(uploadQdir))
                {
                    var uploadQueueSize = GetBoundedFileCountInDir(uploadQdir, maxQueueDisplaySize);
                    queuestats.AppendFormat(", ['CloudStorageUploader Queue', {0}]", uploadQueueSize);
                }

                var dlpScanQDir = Path.Combine(nwLocation, queueFolder, "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75");
                if (Directory.Exists(dlpScanQDir))
                {
                    var dlpScanQueueSize = GetBoundedFileCountInDir(dlpScanQDir, maxQueueDisplaySize);
                    queuestats.AppendFormat(", ['DLP Scan Queue', {0}]", dlpScanQueueSize);
                }

                var avScanQDir = Path.Combine(nwLocation, queueFolder, "914DF171-825A-4E0A-B622-384C0778386F");
                if (Directory.Exists(avScanQDir))
                {
                    var avScanQueueSize = GetBoundedFileCountInDir(avScanQDir, maxQueueDisplaySize);
                    queuestats.AppendFormat(", ['Antivirus Scan Queue', {0}]", avScanQueueSize);
                }
                
                var encrOutputQDir = Path.Combine(nwLocation, queueFolder, "F4B47A91-D32C-44EC-8FB5-E80D79A6B3C1");
                if (Directory.Exists(encrOutputQDir))
                {
                    var encrOutputQueueSize = GetBoundedFileCountInDir(encrOutputQDir, maxQueueDisplaySize);
                    queuestats.AppendFormat(", ['Encryption Queue', {0}]", encrOutputQueueSize);
                }
            }
            else
                _logger.LogError("GetQueueStats - StorageLocation IsNullOrEmpty.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetQueueStats - Exception caught");
        }
        finally
        {
            // The closing bracket is appended even after an exception, so the text stays bracketed
            // but holds only the entries written before the failure. For example, a throw during
            // the delete count leaves "[['Copy Queue', 5]]".
            queuestats.Append("]");
        }

        var flotQueueStats = queuestats.ToString();
        _logger.LogDebug("PreFlightCheck::GetQueueStats - Exit. Queue stats: " + flotQueueStats);
        return flotQueueStats;
    }

    /// <summary>
    /// Always returns an empty list literal.
    /// </summary>
    public string GetProxyEmailServiceStats()
    {
        return "[]";
    }

    /// <summary>
    /// The DLP feature probes the REQMOD URL in request-modification mode, and the other feature
    /// probes the RESPMOD URL in response-modification mode. Success means only that
    /// GetIcapProviderVersion returned without throwing.
    /// </summary>
    public Tuple<string, string> IcapServerStatusTest(IcapFeatureType icapFeatureType = IcapFeatureType.DLP)
    {
        try
        {
            var icapServerUri = icapFeatureType == IcapFeatureType.DLP
                ? V6Config.Get<DlpFileScanTaskOptions>().IcapReqModUrl
                : V6Config.Get<AntivirusFileScanTaskOptions>().IcapRespModUrl;
            // A null URL becomes an empty string, which makes the Uri constructor throw
            // UriFormatException. That exception is reported below as an unreachable server.
            icapServerUri ??= string.Empty;
            var uri = new Uri(icapServerUri);
            // Connecting may take up to 30 seconds and a response up to 60 seconds, so a single
            // call can block for about a minute and a half.
            var connectivityTimeout = TimeSpan.FromSeconds(30);
            var responseTimeout = TimeSpan.FromSeconds(60);
            var mode = icapFeatureType == IcapFeatureType.DLP ? IcapMode.requestModification : IcapMode.responseModification;

            using (var icapClient =
                   new IcapClient(uri, connectivityTimeout, responseTimeout, false, null, "PUT", mode))
            {
                icapClient.GetIcapProviderVersion();
                return new Tuple<string, string>(SuccessStatusCode, "ICAP server reachable");
            }
        }
        catch (Exception)
        {
            // The exception is neither logged nor included, so every failure cause gives the same
            // text.
            return new Tuple<string, string>(ErrorStatusCode, $"Unable to reach ICAP server. Please check the ICAP configuration.");
        }
    }

    /// <summary>
    /// Either returns a document with errorResult null, or returns null with errorResult set.
    /// Callers branch on errorResult. approvedAddresses is non-null only on success, and is an
    /// empty array when validation returned no addresses.
    /// </summary>
    private XmlDocument? LoadDiscoveryXml(string owaUrl, bool approveCandidate, out string[]? approvedAddresses, out OWATestResult? errorResult)
    {
        approvedAddresses = null;
        // Validation is given the proxy that requests would actually use: the wrapper's
        // discovery-trust proxy, or the system proxy when the wrapper returns none.
        var proxy = _onPremiseWrapper.GetProxyObject(applyDiscoveryTrust: true) ?? _systemProxyResolver();
        // The URL is validated before any request is made, and a rejection returns the reason
        // mapped by DiscoveryValidationError.
        var urlValidation = UrlValidator.ValidateForApproval(owaUrl, _addressResolver, proxy, _scOptions.TrustedDiscoveryHosts);
        if (!urlValidation.IsValid)
        {
            _logger.LogWarning("Rejected discovery URL due to URL validation failure. Category: {ValidationCategory}", urlValidation.Reason);
            errorResult = DiscoveryValidationError(urlValidation.Reason);
            return null;
        }

        try
        {
            var baseUrl = owaUrl.TrimEnd('/');
            var discoveryUrl = baseUrl + "/hosting/discovery";
            // With approveCandidate the load goes through LoadXmlDocForApproval with the addresses
            // validation resolved; otherwise through the plain LoadXmlDoc.
            var xmldoc = approveCandidate
                ? _onPremiseWrapper.LoadXmlDocForApproval(discoveryUrl, urlValidation.ValidatedAddresses)
                : _onPremiseWrapper.LoadXmlDoc(discoveryUrl);
            // A document without child nodes is reported as an unreachable endpoint rather than as
            // a parse failure.
            if (!xmldoc.HasChildNodes)
            {
                errorResult = new OWATestResult
                {
                    OWAStatusCode = ErrorStatusCode,
                    OWAStatusDescription = $"Cannot reach discovery endpoint at {baseUrl}/hosting/discovery. Verify the URL and that the server is running.",
                    Success = false
                };
                return null;
            }

            approvedAddresses = urlValidation.ValidatedAddresses?.Select(address => address.ToString()).ToArray()
                                 ?? Array.Empty<string>();
            errorResult = null;
            return xmldoc;
        }
        catch (DiscoveryUrlValidationException dur)
        {
            _logger.LogWarning("Rejected discovery URL due to URL validation failure. Category: {ValidationCategory}", dur.Reason);
            errorResult = DiscoveryValidationError(dur.Reason);
            return null;
        }
        catch (DiscoveryProxyPolicyException dppe)
        {
            _logger.LogWarning(dppe, "Discovery was blocked by the system proxy egress policy");

            errorResult = new OWATestResult
            {
                OWAStatusCode = ErrorStatusCode,
                OWAStatusDescription = "Discovery through the system proxy is blocked. On the Networking page, enable Trust system proxy egress filtering for discovery URLs only after verifying that the proxy permits only intended destinations and blocks loopback, link-local, and cloud metadata destinations.",
                Success = false
            };
            return null;
        }
        catch (XmlException xme)
        {
            _logger.LogError(xme, "XmlException loading discovery XML");
            errorResult = new OWATestResult
            {
                OWAStatusCode = ErrorStatusCode,
                OWAStatusDescription = "Failed to load the discovery URL. Verify the URL and that the server is running.",
                Success = false
            };
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception loading discovery XML");
            errorResult = new OWATestResult
            {
                OWAStatusCode = ErrorStatusCode,
                OWAStatusDescription = "Network connectivity issues. Verify the URL and network connectivity.",
                Success = false
            };
            return null;
        }
    }

    /// <summary>
    /// Maps a validation reason code to a user-facing message. Codes are matched exactly, and a
    /// null or unknown reason gets the generic failure text.
    /// </summary>
    private static OWATestResult DiscoveryValidationError(string? reason)
    {
        var description = reason switch
        {
            "invalid_url" => "The configured OOS/Collabora URL is not a valid absolute URL.",
            "unsupported_scheme" => "The configured OOS/Collabora URL must use HTTP or HTTPS.",
            "user_information" => "The configured OOS/Collabora URL cannot contain a username or password.",
            "prohibited_loopback" => "The configured OOS/Collabora URL cannot use localhost or a loopback address because these destinations are prohibited.",
            "prohibited_host" => "The configured OOS/Collabora URL resolves to a prohibited address or hostname, such as a link-local or cloud metadata destination.",
            "dns_resolution_failed" => "The OOS/Collabora hostname could not be resolved. Verify the hostname and DNS configuration.",
            "unapproved_private_address" => "The OOS/Collabora URL resolved to a private address that is not approved. Verify the destination, then reapprove it: on the primary, disable and re-enable file preview; on a secondary, synchronize with the primary and run SzcCli.exe config approve-discovery as an administrator.",
            "untrusted_proxy_destination" => "The configured OOS/Collabora hostname is not listed under Trusted discovery hosts on the Networking page. Add its exact hostname (for example: oos.example.com, without https:// or path) only after verifying proxy egress filtering.",
            _ => "The configured OOS/Collabora URL failed validation and cannot be used."
        };

        return new OWATestResult
        {
            OWAStatusCode = ErrorStatusCode,
            OWAStatusDescription = description,
            Success = false
        };
    }

    /// <summary>
    /// Tests reachability only: it loads the discovery document without approval and checks neither
    /// proof keys nor the provider.
    /// </summary>
    public OWATestResult OWATestByLoadingHostingDiscovery(string owaUrl)
    {
        _ = LoadDiscoveryXml(owaUrl, false, out _, out var errorResult);
        if (errorResult is not null)
        {
            return errorResult;
        }

        return new OWATestResult { OWAStatusCode = SuccessStatusCode, OWAStatusDescription = "OK", Success = true };
    }

    public OWATestResult ValidateDiscoveryForProviderConfig(string owaUrl, string provider)
    {
        if (string.IsNullOrEmpty(owaUrl))
        {
            return new OWATestResult { OWAStatusCode = ErrorStatusCode, OWAStatusDescription = "OWA URL is required", Success = false };
        }

        // Loads with approval so that, on full success, the validated addresses are returned in
        // ApprovedDiscoveryAddresses.
        var xmldoc = LoadDiscoveryXml(owaUrl, approveCandidate: true, out var approvedAddresses, out var errorResult);
        if (errorResult is not null)
        {
            return errorResult;
        }

        var messages = new List<string>();

        // xmldoc is non-null here because LoadDiscoveryXml returns a document whenever errorResult
        // is null.
        var proofKeyNode = xmldoc!.SelectSingleNode("//wopi-discovery/proof-key");
        // A missing proof-key node or an empty value attribute adds a message without stopping.
        // This lets the proof-key and provider problems be reported together.
        if (proofKeyNode == null || string.IsNullOrEmpty(proofKeyNode.Attributes?["value"]?.Value))
        {
            messages.Add("Discovery endpoint is reachable but proof keys are not configured. Proof keys are required for secure WOPI communication. Configure proof keys on your document server.");
        }

        // "OOS" in any letter case expects the Word app; any other provider, such as "collabora",
        // expects the writer app.
        var expectedApp = string.Equals(provider, "OOS", StringComparison.OrdinalIgnoreCase) ? "Word" : "writer";
        var match = xmldoc.SelectSingleNode("//wopi-discovery/net-zone[@name='external-https']/app[@name='" + expectedApp + "']");
        if (match == null)
        {
            var existingWordApp = xmldoc.SelectSingleNode("//wopi-discovery/net-zone[@name='external-https']/app[@name='Word']") != null;
            var existingWriterApp = xmldoc.SelectSingleNode("//wopi-discovery/net-zone[@name='external-https']/app[@name='writer']") != null;
            // Word wins when both apps are present. For example, provider "OOS" against a document
            // with only the writer app reports the actual provider as "Collabora".
            var actualProvider = existingWordApp ? "OOS" : existingWriterApp ? "Collabora" : "unknown";
            messages.Add($"Selected provider '{provider}' does not match the discovery response from {owaUrl}. The discovery XML contains {actualProvider} app names in the external-https zone. Please verify your provider selection.");
        }

        if (messages.Count > 0)
        {
            // Messages are separated by a blank line.
            return new OWATestResult { OWAStatusCode = ErrorStatusCode, OWAStatusDescription = string.Join("\n\n", messages), Success = false };
        }

        return new OWATestResult { OWAStatusCode = SuccessStatusCode, OWAStatusDescription = "OK", Success = true, ApprovedDiscoveryAddresses = approvedAddresses };
    }

    /// <summary>
    /// Disposes the controller, and returns false for any exception, such as an unknown service or
    /// missing rights.
    /// </summary>
    private bool IsServiceRunning(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The result starts with "OK" only when IsMeldaRixReachable returns true. With an empty URL, a
    /// reachable result overrides the not-configured text. An unreachable result keeps the
    /// not-configured text, because the failure branch runs only while result is empty.
    /// </summary>
    private string CheckMeldaRixConnectivity(string configType, string? meldaRixUrl)
    {
        _logger.LogDebug("CheckMeldaRixConnectivity - Enter");
        var result = string.Empty;
        var timeOfAttempt = string.Empty;

        try
        {
            if (string.IsNullOrEmpty(meldaRixUrl))
            {
                _logger.LogError("CheckMeldaRixConnectivity - StorageZones Controller Not Configured");
                result = "StorageZones Controller Not Configured";
            }

            // The timestamp is local time, formatted the same way as the times in
            // GetStatusMessage.
            timeOfAttempt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (_onPremiseWrapper.IsMeldaRixReachable())
                result = "OK (Last Attempt at " + timeOfAttempt + ")";

            if (string.IsNullOrEmpty(result))
            {
                _logger.LogError($"CheckMeldaRixConnectivity - Failed to connect to MeldaRix");

                var meldarixPath = new Uri(meldaRixUrl!);
                result = "Failed to connect to https://" + meldarixPath.Host;
                if (!string.IsNullOrEmpty(timeOfAttempt))
                    result = result + " \t, Last Attempt was at " + timeOfAttempt;
                if (_scOptions.Proxy.IsEnabled)
                    result += "\t; Check your Proxy configuration";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CheckMeldaRixConnectivity Exception thrown.");
            result = "Failed with Error:(" + ex.Message + ") @\n Check the LogFile for more details";
        }

        _logger.LogDebug("CheckMeldaRixConnectivity - Exit");
        return result;
    }

    /// <summary>
    /// Returns "Running" for a running service and the WMI account description otherwise. Any
    /// exception is returned as its message text rather than thrown.
    /// </summary>
    private string GetWindowsServiceStatus(string serviceName)
    {
        try
        {
            var serviceController = new ServiceController(serviceName);
            if (serviceController.Status == ServiceControllerStatus.Running)
                return serviceController.Status.ToString();
            return QueryWindowsServiceStatus(serviceName, serviceController.Status.ToString());
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Returns the status together with the service's configured logon account, or an empty string
    /// when WMI finds no service with that name.
    /// </summary>
    private string QueryWindowsServiceStatus(string serviceName, string serviceControllerStatus)
    {
        try
        {
            var serviceOut = string.Empty;
            // Backslashes and single quotes are escaped so the name fits inside the quoted WQL
            // string literal. Backslashes are escaped first so the backslash added before each
            // quote is not doubled again.
            var escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
            using (var worker =
                new ManagementObjectSearcher(
                    new SelectQuery("select name, startname from Win32_Service where name = '" + escapedServiceName + "'")))
            {
                // If several objects were returned, the last one's text would be kept.
                foreach (var obj in worker.Get())
                    serviceOut = $"Status:({serviceControllerStatus}) Configured to Run with User Account({obj["startname"]})";
            }

            return serviceOut;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Take stops enumeration after maxQueueDisplaySize entries, so large folders are not fully
    /// listed. Only top-level files are counted. For example, a cap of 1000 over 5000 files returns
    /// 1000 and logs a warning. A cap of 0 always returns 0 and always warns.
    /// </summary>
    private int GetBoundedFileCountInDir(string dirpath, int maxQueueDisplaySize, bool checkExists = true)
    {
        var intCount = maxQueueDisplaySize;
        // With checkExists false, a missing directory is not tested, so EnumerateFiles throws
        // DirectoryNotFoundException.
        var dirSize = checkExists && !Directory.Exists(dirpath) ? 0 : Directory.EnumerateFiles(dirpath).Take(intCount).Count();

        if (dirSize >= intCount)
        {
            _logger.LogWarning($"PreFlightCheck.GetBoundedFileCountInDir('{dirpath}') More than {intCount} items present in dir. Check queue processing");
        }

        return dirSize;
    }

    /// <summary>
    /// Fail and Exception both map to zoneerror. Unknown and any value not listed map to zonewarn.
    /// </summary>
    private string GetStatusString(MonitoringStatus mStatus)
    {
        string status;
        switch (mStatus.Result)
        {
            case MonitoringResult.Unknown:
                status = WarningStatusCode;
                break;
            case MonitoringResult.Exception:
                status = ErrorStatusCode;
                break;
            case MonitoringResult.Fail:
                status = ErrorStatusCode;
                break;
            case MonitoringResult.Ok:
                status = SuccessStatusCode;
                break;
            default:
                status = WarningStatusCode;
                break;
        }

        return status;
    }

    /// <summary>
    /// Timestamps come from the top-level monitoring state, not from mStatus, so the cloud uploader
    /// message shows the same reported and next-check times as the heartbeat.
    /// </summary>
    private string GetStatusMessage(MonitoringStatus mStatus)
    {
        // When Result holds the enum's default value, only the bare message is returned, without
        // timestamps.
        if (mStatus.Result == default(MonitoringResult))
            return mStatus.Message;

        return mStatus.Message + " (Reported at: " + _monitoringState.Value.ReportedAt.ToString("yyyy-MM-dd HH:mm:ss") + ", Next Check: " + _monitoringState.Value.NextReportAt.ToString("yyyy-MM-dd HH:mm:ss") + ")";
    }
}

/*
 * Runs a periodic health check of a storage center node and records each check's outcome in
 * persisted monitoring state. Execute resets the statuses, checks configuration, then the storage
 * share, the cloud uploader, the zone health endpoint and service reachability. It ends early if
 * configuration fails, copying that warning into every other check, or when Eval over the health
 * and reachability results is false. Only otherwise does it report zone services and send a
 * heartbeat, optionally carrying configuration insights. Results are queued with AddUpdate and
 * written together by CommitUpdates in AddTimestampAndWriteState, which each of Execute's three
 * return paths calls.
 */
using System.Collections.Frozen;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.AdminUtils;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.Common.Utilities;
using CommonLoggerExtensions = MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions;

namespace MeldaRix.StorageCenter.ManagementService.Tasks;

public class MonitoringTask : IServiceTask
{
    /// <summary>
    /// Appended to StorageCenterUrl after its trailing slashes are trimmed; the signature parameter
    /// h is added after this, so the query already starts here.
    /// </summary>
    private const string HealthStatsEndpoint = "/healthstats.ashx?op=healthcheck&fmt=json";
    private const string GenericSuccessMessage = "Ok";

    private readonly ILogger<MonitoringTask> _logger;
    private readonly MonitoringTaskOptions _options;
    private readonly IWritableOptions<MonitoringTaskState> _state;

    private readonly StorageCenterOptions _scOptions;
    private readonly ConfigurationServiceOptions _configServiceOptions;
    private readonly CicoServiceOptions _cicoOptions;

    /// <summary>
    /// Prefix rules for the insight ConfigDiff: a key starting with a listed prefix is dropped
    /// unless it ends with one of that prefix's names, and an empty list drops every key under the
    /// prefix. For example, a key under the CICO service prefix survives only if it ends with
    /// IsEnabled. Matching is plain StartsWith/EndsWith, so a prefix also matches any longer key
    /// path sharing it.
    /// </summary>
    public static readonly Dictionary<string, List<string>> _excludeAllExceptList = new()
    {
        {
            Product.V6.AntivirusService.FileScanTask.Id,
            [nameof(AntivirusFileScanTaskOptions.UseCommandLineScanner), nameof(AntivirusFileScanTaskOptions.IsEnabled)]
        },
        {
            Product.V6.CicoService.Id, [nameof(CicoServiceOptions.IsEnabled)]
        },
        // Cloud
        {
            Product.V6.CloudStorageUploaderService.Id,
            [
                nameof(CloudStorageUploaderServiceOptions.AzureEndpointSuffix), nameof(CloudStorageUploaderServiceOptions.AzureNumberOfRetries),
                nameof(CloudStorageUploaderServiceOptions.AzureRetryBackoffTime), nameof(CloudStorageUploaderServiceOptions.S3EndpointAddress),
                nameof(CloudStorageUploaderServiceOptions.S3ForcePathStyle)
            ]
        },
        {
            Product.V6.DataLossPreventionService.FileScanTask.Id,
            [nameof(DlpFileScanTaskOptions.IsEnabled)]
        },
        {
            Product.V6.StorageCenter.Id + ":Proxy", [nameof(HttpProxyConfiguration.IsEnabled)]
        },
        {
            Product.V6.StorageCenter.Id + ":StorageCenterInfo", []
        },
        {
            Product.V6.StorageCenter.Id + ":CIFSInfo", []
        },
        {
            Product.V6.StorageCenter.Id + ":SharePointInfo", []
        },
        {
            Product.V6.StorageCenter.Id + ":QueueServerInfo", []
        },
        {
            Product.V6.StorageCenter.Id + ":SharedEncryption", []
        },
    };
    /// <summary>
    /// Inverse rules: a key starting with a listed prefix is kept unless it ends with one of the
    /// listed names. The StorageCenter prefix also matches the ":Proxy", ":CIFSInfo" and similar
    /// keys above, so those keys must pass both filters to appear.
    /// </summary>
    public static readonly Dictionary<string, List<string>> _includeAllExceptList = new()
    {
        {
            Product.V6.NetworkShareConnector.Id, [
                nameof(NetworkShareConnectorOptions.BlackList), 
                nameof(NetworkShareConnectorOptions.WhiteList),
                nameof(NetworkShareConnectorOptions.TempData3)
            ]
        },
        {
            Product.V6.SharePointShareConnector.Id, [
                nameof(SharePointConnectorOptions.BlackList), 
                nameof(SharePointConnectorOptions.WhiteList),
                nameof(SharePointConnectorOptions.TempData4)
            ]
        },
        {
            Product.V6.StorageCenter.Id, [
                nameof(StorageCenterOptions.IsEnabled), nameof(StorageCenterOptions.IsHighConcurrencyEnabled),
                nameof(StorageCenterOptions.IsMultiTenant), nameof(StorageCenterOptions.IsPrimaryConfigServer),
                nameof(StorageCenterOptions.MeldaRixUrl), nameof(StorageCenterOptions.StorageUserName),
                nameof(StorageCenterOptions.MeldaRixUrl), nameof(StorageCenterOptions.StorageCenterId),
                nameof(StorageCenterOptions.StorageProvider), nameof(StorageCenterOptions.PrimaryConfigServiceUrl),
                nameof(StorageCenterOptions.ZoneId)
            ]
        },
        {
            Product.V6.WopiServer.Id, [
                nameof(WopiServerOptions.OfficeOnlineServerUri), 
                nameof(WopiServerOptions.ServerUri)
            ]
        },
    };

    /// <summary>
    /// Any configuration key containing one of these substrings anywhere in its path is left out of
    /// ConfigDiff.
    /// </summary>
    private static readonly string[] _containsConfigExclusionList = ["TempData", "SharedEncryption", "AzureAccountName", "AzureContainerName", "AzureSecretKey", "S3AccessKey", "S3BucketName", "S3SecretKey", "Password"];
    /// <summary>
    /// Any configuration key ending with one of these names is left out of ConfigDiff.
    /// </summary>
    private static readonly string[] _endsWithConfigExclusionList = ["SchemaVersion", "SuppressInvocationLogs", "StorageLocation", "StorageUserName"];

    private static readonly JsonSerializerOptions _jsonSettings = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };
    
    /// <summary>
    /// Each options value is read once here, so later configuration changes are not seen by this
    /// instance.
    /// </summary>
    public MonitoringTask(ILogger<MonitoringTask> logger,
        IOptionsSnapshot<StorageCenterOptions> scOptions,
        IOptionsSnapshot<MonitoringTaskOptions> options, IWritableOptions<MonitoringTaskState> state,
        IOptionsSnapshot<ConfigurationServiceOptions> configServiceOptions,
        IOptionsSnapshot<CicoServiceOptions> cicoOptions)
    {
        _logger = logger;
        _options = options.Value;
        _state = state;
        _scOptions = scOptions.Value;
        _configServiceOptions = configServiceOptions.Value;
        _cicoOptions = cicoOptions.Value;
    }
    
    public async Task Execute(CancellationToken ct)
    {
        // Queued before any check result, ahead of every other update in this run.
        _state.AddUpdate(x => x.ResetStatuses());

        // CallResult is tested as a boolean for success throughout this method.
        var cfgCheck = SafeInvokeAndLogResult(CheckConfiguration);

        // A configuration failure is recorded only as a Warning, not as a more severe result.
        _state.AddUpdate(x => x.ConfigurationCheck = cfgCheck ? new(MonitoringResult.OK, cfgCheck.Result) : new(MonitoringResult.Warning, cfgCheck.FailureMessage ?? string.Empty));
        
        if (!cfgCheck)
        {
            // Without valid configuration the other checks cannot run, so each inherits the
            // configuration warning instead of keeping a blank or reset status.
            _state.AddUpdate(x =>
            {
                x.MeldaRixConnectionCheck = x.ConfigurationCheck;
                x.MeldaRixStatusReportingCheck = x.ConfigurationCheck;
                x.MeldaRixZoneServicesReportingCheck = x.ConfigurationCheck;
                x.StorageCenterHealthCheck = x.ConfigurationCheck;
                x.StorageConnectionCheck = x.ConfigurationCheck;
                x.CloudUploaderStatusCheck = x.ConfigurationCheck;
            });
            AddTimestampAndWriteState();
            return;
        }

        // A storage connection failure is recorded as Severe.
        var storageCheck = SafeInvokeAndLogResult(MapStorage);

        _state.AddUpdate(x => x.StorageConnectionCheck = storageCheck ? new(MonitoringResult.OK, storageCheck.Result) : new(MonitoringResult.Severe, storageCheck.FailureMessage ?? string.Empty));
        
        // This check catches its own exceptions and returns its own status, so it bypasses
        // SafeInvokeAndLogResult.
        var cloudUploaderCheck = await CheckCloudUploader();
        
        // CheckCloudUploader already yields a MonitoringStatus, so it is stored without
        // conversion.
        _state.AddUpdate(x => x.CloudUploaderStatusCheck = cloudUploaderCheck);

        var scHealth = SafeInvokeAndLogResult(GetStorageCenterHealth);

        // Health endpoint failure is the most severe level used here, Critical.
        _state.AddUpdate(x => x.StorageCenterHealthCheck = scHealth ? new(MonitoringResult.OK, scHealth.Result) : new(MonitoringResult.Critical, scHealth.FailureMessage ?? string.Empty));

        // Passed as a method group, so IsMeldaRixReachable must return CallResult<string>; its
        // failure is recorded as Major.
        var sfConnection = SafeInvokeAndLogResult(OnPremise.IsMeldaRixReachable);

        _state.AddUpdate(x => x.MeldaRixConnectionCheck = sfConnection ? new(MonitoringResult.OK, sfConnection.Result) : new(MonitoringResult.Major, sfConnection.FailureMessage ?? string.Empty));
        
        // When Eval over the health and reachability results is false, both reporting checks are
        // skipped but the state is still timestamped and committed.
        if (!CallResult.Eval(scHealth, sfConnection))
        {
            AddTimestampAndWriteState();
            return;
        }

        var szReporting = SafeInvokeAndLogResult(SendUpdateZoneServicesToMeldaRix);

        _state.AddUpdate(x => x.MeldaRixZoneServicesReportingCheck = szReporting ? new(MonitoringResult.OK, szReporting.Result) : new(MonitoringResult.Severe, szReporting.FailureMessage ?? string.Empty));

        // The Task-returning overload is chosen because SendStatusToMeldaRix is async.
        var sfReporting = await SafeInvokeAndLogResult(SendStatusToMeldaRix);

        _state.AddUpdate(x => x.MeldaRixStatusReportingCheck = sfReporting ? new(MonitoringResult.OK, sfReporting.Result) : new(MonitoringResult.Severe, sfReporting.FailureMessage ?? string.Empty));
        AddTimestampAndWriteState();
    }

    /// <summary>
    /// With a Period of 5 minutes and a run at 10:00 local time, ReportedAt is 10:00 and
    /// NextReportAt is 10:05. CommitUpdates then writes every update queued during the run.
    /// </summary>
    public void AddTimestampAndWriteState()
    {
        var ts = DateTime.Now;
        _state.AddUpdate(x =>
        {
            x.ReportedAt = ts;
            x.NextReportAt = ts.Add(_options.Period);
        });
        
        _state.CommitUpdates();
    }

    /// <summary>
    ///     Check StorageZones Controller configuration.
    ///     Specifically MeldaRixUrl for now.
    /// </summary>
    public CallResult<string> CheckConfiguration()
    {
        // Fails when the controller is not marked configured or when MeldaRixUrl is empty.
        if (!_scOptions.IsConfigured || _scOptions.MeldaRixUrl.HasNoValue())
        {
            return CallResult.Fail<string>("StorageZones Controller is not configured");
        }

        return CallResult.Success(GenericSuccessMessage);
    }

    /// <summary>
    ///     Connect to storage
    /// </summary>
    private CallResult<string> MapStorage()
    {
        using var scope = CommonLoggerExtensions.BeginScope(_logger, nameof(MapStorage));
        
        // The hash identifies the connection details. Because string.GetHashCode is randomized per
        // process in .NET, a hash stored by an earlier process will not match, so the first run
        // after a restart always reconnects.
        var hash = (_scOptions.StorageLocation + _scOptions.StorageUserName + _scOptions.StorageTempData).GetHashCode();

        // Reconnection is skipped only when the details are unchanged and the last attempt
        // succeeded; the previously stored message is reused.
        if (_state.Value.StorageConnectionHash == hash && _state.Value.IsStorageConnected)
        {
            return CallResult.Success(_state.Value.StorageConnectionCheck.Message);
        }

        // Starts as success; AddFailure or AddResult then decides the final outcome.
        var result = CallResult.AssumeSuccess<string>();

        if (_scOptions.StorageLocation.HasValue() && _scOptions.StorageUserName.HasValue())
        {
            // A trailing separator is trimmed from the share path and the stored secret is decoded
            // with FromDPAPI. A non-empty response string is treated as the failure reason, and an
            // empty one as success.
            var response = ConnectToStorage.connectToShare(_scOptions.StorageLocation.TrimEnd(Path.DirectorySeparatorChar),
                _scOptions.StorageUserName, _scOptions.StorageTempData.FromDPAPI());

            if (response.HasValue())
            {
                result.AddFailure(
                    $"Failed to connect to share {_scOptions.StorageLocation} with user {_scOptions.StorageUserName}. Reason: {response}.");
            }
            else
            {
                result.AddResult($"Successfully connected to share {_scOptions.StorageLocation} with user {_scOptions.StorageUserName}");
            }
        }
        else
        {
            // A missing location or user name counts as a failure. Because IsStorageConnected is
            // then false, the next run tries again even with the same hash.
            result.AddFailure("Connection details not set.");
        }
        
        // The hash is stored even on failure, but the cached shortcut above needs
        // IsStorageConnected to be true as well.
        _state.AddUpdate(x =>
        {
            x.IsStorageConnected = result;
            x.StorageConnectionHash = hash;
        });
        
        return result;
    }

    private async Task<MonitoringStatus> CheckCloudUploader()
    {
        using var scope = CommonLoggerExtensions.BeginScope(_logger, nameof(CheckCloudUploader));

        // Only Azure and S3 providers are probed. Any other provider gets a Warning rather than a
        // failure.
        if (_scOptions.StorageProvider is StorageProviderType.WindowsAzure or StorageProviderType.AmazonS3)
        {
            var cloudConnectionCheck = string.Empty;
            try
            {
                var storageProvider = StorageUtils.GetNewCloudStorageProvider();

                var containerName = StorageConfig.GetSource().GetContainerName();
                // A false health result gives the credentials message, and an exception gives the
                // generic message; both end as Critical.
                if (await storageProvider.CheckClientHealth(containerName))
                {
                    return new(MonitoringResult.OK, "OK");
                }

                cloudConnectionCheck = $"{_scOptions.StorageProvider} based object storage is facing some issues with given credentials";
                _logger.LogError("Failed with result: {MonitoringFailureResult}", cloudConnectionCheck);
            }
            catch(Exception ex)
            {
                cloudConnectionCheck = $"{_scOptions.StorageProvider} based object storage is facing some issues";
                _logger.LogError(ex, "Monitoring Cloud Status: Failed with result: {MonitoringFailureResult}", cloudConnectionCheck);
            }

            return new(MonitoringResult.Critical, cloudConnectionCheck);
        }

        return new(MonitoringResult.Warning, "Cloud based object Storage Not Configured");
    }
    
    /// <summary>
    ///     ZoneConfig Health Check.
    ///     Return "OK" when zone is healthy.
    ///     Request is signed with zone secret.
    /// </summary>
    private CallResult<string> GetStorageCenterHealth()
    {
        using var scope = CommonLoggerExtensions.BeginScope(_logger, nameof(GetStorageCenterHealth));
        // A base URL ending in '/' is trimmed so that it joins the endpoint path with exactly one
        // slash.
        var url = $"{_scOptions.StorageCenterUrl.TrimEnd('/')}{HealthStatsEndpoint}";

        // The signature covers the URL without the h parameter. An empty signature is reported as
        // an invalid zone secret, and no request is sent.
        var signature = Utils.Sign(url);

        if (signature.HasNoValue())
        {
            return CallResult.Fail<string>($"Zone secret is invalid for request {url}");
        }

        // Escaped so any reserved characters in the signature cannot break the query string.
        url = $"{url}&h={Uri.EscapeDataString(signature)}";
        // HttpWebRequest.GetResponse throws a WebException on error status codes;
        // SafeInvokeAndLogResult turns that into "Monitoring task failed."
        var jsonResult = SendRequest(url);

        _logger.LogDebug("{@HealthReport}", jsonResult);

        // The check fails only when the response's Error flag is set; any other response content
        // counts as healthy.
        return SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(jsonResult!).Error
            ? CallResult.Fail<string>("HealthCheck failed")
            : CallResult.Success(GenericSuccessMessage);
    }

    /// <summary>
    ///     Update Zone Services on MeldaRix.
    ///     Primarily contacts the Zone to ask what it's running, then passes that info to MeldaRix Backend.
    /// </summary>
    private CallResult<string> SendUpdateZoneServicesToMeldaRix()
    {
        // Reads the configuration from the local config service, derives the running zone services
        // from it and sends them under this zone's ZoneId.
        var result = OnPremise.GetZoneServices(ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost));
        var updated = OnPremise.UpdateZoneServices(_scOptions.ZoneId, result);
        if (!updated)
        {
            return CallResult.Fail<string>("Zone Services update failed.");
        }

        return CallResult.Success("Zone Services updated successfully.");
    }

    /// <summary>
    ///     Update Zone Status on MeldaRix
    /// </summary>
    private async Task<CallResult<string>> SendStatusToMeldaRix()
    {
        Dictionary<string, object?>? insights = null;
        try
        {
            // Insights are collected at most once every 8 hours in UTC. If the last report was at
            // 01:00, a run at 08:59 skips them and a run at 09:01 collects them. If collection
            // throws, insights stay null, the timestamp is not moved, and the heartbeat is still
            // sent.
            if (_state.Value.InsightsReportAt.AddHours(8) < DateTime.UtcNow)
            {
                insights = CollectInsights();

                _state.AddUpdate(x => x.InsightsReportAt = DateTime.UtcNow);
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Insights retrieval failed");
        }

        // The heartbeat is sent before the enabled check, so it goes out even when the storage
        // center is disabled. Exceptions here propagate to the async SafeInvokeAndLogResult and
        // become a failed result.
        await new StorageCenterService(null!, null!).SendStorageCenterHeartbeatAsync(_scOptions.StorageCenterId, OnPremise.Version, insights);

        // When disabled, the test key check is skipped and the step reports success.
        if (!_scOptions.IsEnabled)
        {
            return CallResult.Success("StorageCenter not enabled");
        }

        if (OnPremise.CheckKeysForUpdate(null, null, null))
        {
            return CallResult.Success("Storage Center test key configuration up to date.");
        }

        return CallResult.Fail<string>("Failed to update Storage Center test key configuration");
    }

    private string? SendRequest(string url)
    {
        // Uses the proxy from OnPremise when it returns one, and otherwise the request's default
        // proxy.
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = OnPremise.GetProxyObject() ?? request.Proxy;
        // The lease is 30 × 60 × 1000 = 1,800,000 ms. A pooled connection older than 30 minutes is
        // closed after its current request, forcing a fresh connection.
        request.ServicePoint.ConnectionLeaseTimeout = 30 * 60 * 1000;

        var responseLine = string.Empty;
        using var response = (HttpWebResponse?)request.GetResponse();

        // Without a response the method returns an empty string, which the caller passes on to
        // deserialization.
        if (request.HaveResponse && response != null)
        {
            responseLine = new StreamReader(response.GetResponseStream()).ReadToEnd();
        }

        return responseLine;
    }

    /// <summary>
    /// A success with a non-empty Result is logged at Debug. Anything else, including a success
    /// with an empty Result, is logged as an error using FailureMessage. Exceptions are not logged
    /// here; they come back as a failed result carrying the exception.
    /// </summary>
    private CallResult<string> SafeInvokeAndLogResult(Func<CallResult<string>> action)
    {
        try
        {
            var result = action.Invoke();

            if (result && result.Result.HasValue())
            {
                _logger.LogDebug("{MonitoringResult}", result.Result);
            }
            else
            {
                _logger.LogError("{MonitoringResult}", result.FailureMessage);
            }

            return result;
        }
        catch (Exception e)
        {
            return CallResult.Fail<string>("Monitoring task failed.", e);
        }
    }

    /// <returns>
    ///     Successfully stored result for monitoring web app.
    /// </returns>
    private async Task<CallResult<string>> SafeInvokeAndLogResult(Func<Task<CallResult<string>>> action)
    {
        try
        {
            // The await sits inside the try, so exceptions thrown by the awaited task are caught
            // as well as synchronous ones.
            var result = await action.Invoke();

            if (result && result.Result.HasValue())
            {
                _logger.LogDebug("{MonitoringResult}", result.Result);
            }
            else
            {
                _logger.LogError("{MonitoringResult}", result.FailureMessage);
            }

            return result;
        }
        catch (Exception e)
        {
            return CallResult.Fail<string>("Monitoring task failed.", e);
        }
    }

    /// <summary>
    /// Builds the default-only configuration and the default-plus-component configuration, then
    /// keeps only the non-empty, non-excluded keys whose values differ from the defaults. These are
    /// sorted by key and serialized into ConfigDiff, and returned with a set of option flags and
    /// key checks.
    /// </summary>
    private Dictionary<string, object?> CollectInsights()
    {
        string configDiff;
        try
        {
            var configuration = new SzcConfigurationManager(new ConfigurationManager(), true, null).AddDefaultConfiguration().Build();
            var defaultSettings = configuration.AsEnumerable().ToDictionary(x => x.Key, x => x.Value);
            
            configuration = new SzcConfigurationManager(new ConfigurationManager(), true, null).AddDefaultConfiguration()
                .AddComponentConfiguration(Product.V6, null).Build();
            // Filters apply in order: non-empty value, suffix exclusions, substring exclusions,
            // the exclude-all-except rules, the include-all-except rules, then difference from the
            // defaults. For example, a key with the default's value is dropped, while a key
            // missing from the defaults is kept if it passes the other filters. All string
            // matching is case-sensitive.
            configDiff = JsonSerializer.Serialize(configuration.AsEnumerable()
                    .Where(x => x.Value.HasValue())
                    .Where(x => !_endsWithConfigExclusionList.Any(e => x.Key.EndsWith(e)))
                    .Where(x => !_containsConfigExclusionList.Any(e => x.Key.Contains(e)))
                    .Where(x => !_excludeAllExceptList.Any(k => x.Key.StartsWith(k.Key)) ||
                                _excludeAllExceptList.Any(k =>
                                    x.Key.StartsWith(k.Key) && k.Value.Any(v => x.Key.EndsWith(v))))
                    .Where(x => !_includeAllExceptList.Any(k => x.Key.StartsWith(k.Key)) ||
                                _includeAllExceptList.Any(k =>
                                    x.Key.StartsWith(k.Key) && !k.Value.Any(v => x.Key.EndsWith(v))))
                    .Where(x => !defaultSettings.ContainsKey(x.Key) || defaultSettings[x.Key] != x.Value)
                .OrderBy(x => x.Key)
                .ToDictionary(x => x.Key, x => x.Value), 
                _jsonSettings);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "InsightCollection: ConfigDiff build failed");
            // If building the diff fails, ConfigDiff holds a JSON object with the error message,
            // so the remaining insights are still returned.
            configDiff = JsonSerializer.Serialize(new { Error = e.Message }, _jsonSettings);
        }


        // A null IsPrimaryConfigServer is reported as "isnull", and a null PathSelection as
        // "unset". Values that can throw go through SafeInsightValue.
        return new()
        {
            ["ScIsEnabled"] = _scOptions.IsEnabled,
            ["ScIsHighConcurrencyEnabled"] = _scOptions.IsHighConcurrencyEnabled,
            ["ScIsMultiTenant"] = _scOptions.IsMultiTenant,
            ["ScIsPrimaryConfigServer"] = _scOptions.IsPrimaryConfigServer?.ToString() ?? "isnull",
            // storage setting
            ["ScIsConfigured"] = _scOptions.IsConfigured,
            ["ScIsPrimary"] = _scOptions.IsPrimary,
            ["ScStorageProvider"] = _scOptions.StorageProvider.ToString(),
            
            // storage related key checks
            ["SCData1Length"] = SafeInsightValue("SCData1Length", () => OnPremise.ReadKeyFromFile("SCData1", _scOptions.StorageLocation).Length),
            ["ScIsEncryptionEnabled"] = SafeInsightValue("ScIsEncryptionEnabled", () => !OnPremise.IsEncrDisabled()),

            // encryption related
            ["EncExtension"] = SafeInsightValue("EncExtension", () => global::StorageCenter.Libraries.Encryption.GetEncryptedFileExtensionToUse()),
            ["ScIsFIPSOnlyModeEnabled"] = _scOptions.IsFIPSOnlyModeEnabled,
            ["ScIsPrivateZone"] = _scOptions.IsPrivateZone,
            ["ScAllowHttpDownloads"] = _scOptions.AllowHttpDownloads,
            ["ScUseAESEncryptionByDefault"] = _scOptions.UseAESEncryptionByDefault,
            ["ScDisableEncryptUploadStreaming"] = _scOptions.DisableEncryptUploadStreaming,
            ["ScMaxDownloadThreads"] = _scOptions.MaxDownloadThreads,
            ["ScPathSelection"] = _scOptions.PathSelection ?? "unset",
            ["ScRestrictApiAccess"] = _configServiceOptions.RestrictApiAccess,
            ["ScValidateApiRequests"] = _configServiceOptions.ValidateApiRequests,
            ["ScCicoEnabled"] = _cicoOptions.IsEnabled,
            
            ["ConfigDiff"] = configDiff,
        };
    }

    /// <summary>
    /// An exception from getter becomes the string "error:" plus its message, so one failing value
    /// does not stop the other insights from being collected.
    /// </summary>
    private object? SafeInsightValue(string key, Func<object> getter)
    {
        try
        {
            return getter.Invoke();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "InsightCollection: failed to retrieve value for key {Key}", key);
            return "error:" + e.Message;
        }
    }
}

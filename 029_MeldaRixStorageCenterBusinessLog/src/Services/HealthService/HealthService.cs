/*
 * Computes the service's health from configuration, the local disk, the deferred upload folder and
 * the active task list, for dashboards, daily stats and heartbeat pings. GetAdvancedStatusHealth
 * runs its checks in a fixed priority and returns on the first one that is not healthy. It checks
 * storage location validation, the kill switch, the severe levels of the upload queue, disk and
 * prep task checks, and the temp directory, then the milder levels of the same three checks.
 * GetDiskSpaceHealth keeps a shared space flag through IStorageCenterUtility, so once free space
 * falls to the dropout level the disk stays offline until it rises above the restore level. Each
 * heartbeat also cleans abandoned uploads and tasks.
 */
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.BusinessLogic.Enums;
using MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Libraries.StorageCenter;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.HealthService;
public class HealthService : IHealthService
{
    private const string HealthyStatusString = "Healthy";
    private readonly ILogger<HealthService> _logger;
    private readonly IStorageCenterUtility _storageCenterUtility;
    private readonly IOnPremiseWrapper _onPremiseWrapper;
    private readonly IMeldaRixAuthService _meldaRixAuthService;
    /// <summary>
    /// Set to 1 through Interlocked.Exchange the first time the disabled-storage warning is
    /// written, so each instance logs it at most once, even under concurrent calls.
    /// </summary>
    private int _disabledStorageWarningLogged;

    /// <summary>
    /// The parameterless constructor builds concrete default dependencies, and the other overloads
    /// accept injected implementations.
    /// </summary>
    public HealthService()
        : this(new SzcLogger<HealthService>(), new StorageCenterUtility(), new OnPremiseWrapper(), new MeldaRixAuthService())
    {
    }

    public HealthService(ILogger<HealthService> logger, IStorageCenterUtility storageCenterUtility)
        : this(logger, storageCenterUtility, new OnPremiseWrapper(), new MeldaRixAuthService())
    {
    }

    public HealthService(ILogger<HealthService> logger, IStorageCenterUtility storageCenterUtility, IOnPremiseWrapper onPremiseWrapper, IMeldaRixAuthService meldaRixAuthService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _storageCenterUtility = storageCenterUtility ?? throw new ArgumentNullException(nameof(storageCenterUtility));
        _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
        _meldaRixAuthService = meldaRixAuthService ?? throw new ArgumentNullException(nameof(meldaRixAuthService));
    }

    /// <summary>
    /// Builds one status for the dashboard. The severe levels (Offline, Warning) from every source
    /// are checked before the milder ones. This means a Caution from the upload queue never hides a
    /// disk Warning that comes later in the order.
    /// </summary>
    public AdvancedStatusHealth GetAdvancedStatusHealth()
    {
        var storageOptions = V6Config.Get<StorageCenterOptions>();
        var storageLocationValidation = GetStorageLocationValidation(storageOptions);
        // A null result means storage is unconfigured or disabled, and that counts as passing.
        if (storageLocationValidation != null && !storageLocationValidation.IsValid)
        {
            var unsafeStatus = "Unsafe Storage Location: " + storageLocationValidation.Message;
            _logger.LogCritical("{Status}. Diagnostic: {Diagnostic}", unsafeStatus, storageLocationValidation.Diagnostic);
            return new AdvancedStatusHealth
            {
                Status = HealthStatus.Offline,
                StatusString = unsafeStatus,
                ServerName = Configuration.HostName,
                DashboardString = "Storage Location validation failed"
            };
        }
        var dailyStats = new DailyStats(DateTime.Today);
        var dailyFiles = dailyStats.UploadFiles + dailyStats.DownloadFiles;
        // Bytes are divided by 1024 three times to give GB, so 3,221,225,472 bytes gives 3.
        var dailyGB = (dailyStats.UploadBytes + dailyStats.DownloadBytes) / 1024 / 1024 / 1024;
        var activeTasks = AppStatus.GetActiveTasks().ToList();
        var dashboardString = $"{activeTasks.Count} tasks; {dailyFiles} files, {dailyGB:0.00} GB today";
        var advancedStatusHealth = new AdvancedStatusHealth
        {
            Status = HealthStatus.Healthy,
            StatusString = HealthyStatusString,
            ServerName = Configuration.HostName,
            DashboardString = dashboardString
        };

        // The kill switch overrides every later check, and the dashboard keeps the normal task and
        // volume summary.
        if (_storageCenterUtility.KillSwitchEnabled())
        {
            advancedStatusHealth.Status = HealthStatus.Disabled;
            advancedStatusHealth.DashboardString = dashboardString;
            advancedStatusHealth.StatusString = "Intentionally disabled via killswitch page";
            return advancedStatusHealth;
        }

        var uploadQueueHealth = GetUploadQueueHealth(storageOptions.IsEnabled);
        if (uploadQueueHealth.Status == HealthStatus.Offline)
        {
            advancedStatusHealth.Status = uploadQueueHealth.Status;
            // MinutesBehind is split into hours and minutes, so 135 prints as "2:15".
            advancedStatusHealth.DashboardString = $"S3Uploader ({uploadQueueHealth.QueueLength}# / {uploadQueueHealth.MinutesBehind / 60}:{uploadQueueHealth.MinutesBehind % 60:00})";
            advancedStatusHealth.StatusString = uploadQueueHealth.StatusString;
            return advancedStatusHealth;
        }

        // Disk space is checked only when storage is enabled. Otherwise spaceHealth stays null and
        // both disk checks below are skipped.
        var spaceHealth = storageOptions.IsEnabled ? GetDiskSpaceHealth() : null;
        if (spaceHealth?.Status == HealthStatus.Warning)
        {
            advancedStatusHealth.Status = spaceHealth.Status;
            advancedStatusHealth.DashboardString = $"Low disk space ({spaceHealth.FreeGBs:0.00} GB)";
            advancedStatusHealth.StatusString = spaceHealth.StatusString;
            return advancedStatusHealth;
        }

        var taskHealth = GetTaskHealth(activeTasks);
        if (taskHealth.Status == HealthStatus.Warning)
        {
            advancedStatusHealth.Status = taskHealth.Status;
            // OldestPrep is in seconds and prints as minutes:seconds, so 125 prints as "2:05".
            advancedStatusHealth.DashboardString = $"{activeTasks.Count} tasks - prep ({taskHealth.OldestPrep / 60}:{taskHealth.OldestPrep % 60:00}); {dailyFiles} files, {dailyGB:0.00} GB today";
            advancedStatusHealth.StatusString = taskHealth.StatusString;
            if (Configuration.DisableAutoOffline)
            {
                advancedStatusHealth.Status = HealthStatus.Caution;
            }
            return advancedStatusHealth;
        }

        // Only an Offline temp check returns here, because the temp check has no milder level.
        var windowsTempCheckHealth = CheckHealthForWindowsTemp();
        if (windowsTempCheckHealth.Status == HealthStatus.Offline)
        {
            advancedStatusHealth.Status = windowsTempCheckHealth.Status;
            advancedStatusHealth.DashboardString = windowsTempCheckHealth.StatusString;
            advancedStatusHealth.StatusString = windowsTempCheckHealth.StatusString;
            return advancedStatusHealth;
        }

        // Second pass: the severe levels have already returned, so any non-Healthy result left is
        // a milder one. These are reported in the same order: upload queue, then disk, then tasks.
        if (uploadQueueHealth.Status != HealthStatus.Healthy)
        {
            advancedStatusHealth.Status = uploadQueueHealth.Status;
            advancedStatusHealth.DashboardString = $"S3Uploader ({uploadQueueHealth.QueueLength}# / {uploadQueueHealth.MinutesBehind / 60}:{uploadQueueHealth.MinutesBehind % 60:00})";
            advancedStatusHealth.StatusString = uploadQueueHealth.StatusString;
            return advancedStatusHealth;
        }

        if (spaceHealth != null && spaceHealth.Status != HealthStatus.Healthy)
        {
            advancedStatusHealth.Status = spaceHealth.Status;
            advancedStatusHealth.DashboardString = $"Low disk space ({spaceHealth.FreeGBs:0.00} GB)";
            advancedStatusHealth.StatusString = spaceHealth.StatusString;
            return advancedStatusHealth;
        }

        if (taskHealth.Status != HealthStatus.Healthy)
        {
            advancedStatusHealth.Status = taskHealth.Status;
            advancedStatusHealth.DashboardString = $"{activeTasks.Count} tasks - prep ({taskHealth.OldestPrep / 60}:{taskHealth.OldestPrep % 60:00}); {dailyFiles} files, {dailyGB:0.00} GB today";
            advancedStatusHealth.StatusString = taskHealth.StatusString;
            return advancedStatusHealth;
        }


        return advancedStatusHealth;
    }

    /// <summary>
    /// Compares free space with two thresholds. At or below DropoutGB the result is Warning and the
    /// space flag is set. Between DropoutGB and RestoreGB the result stays Warning while the flag
    /// is set, and is Caution otherwise. Above RestoreGB the result is Healthy and the flag is
    /// cleared. With DropoutGB 10 and RestoreGB 20, falling to 9 GB goes offline, recovering to 15
    /// GB stays offline, and only 21 GB returns to Healthy.
    /// </summary>
    public SpaceHealth GetDiskSpaceHealth()
    {
        //* Check disk space
        var spaceHealth = new SpaceHealth(Configuration.GetDiskSpaceConfig())
        {
            Status = HealthStatus.Healthy,
            StatusString = HealthyStatusString
        };

        // A FreeSpace of -1 or a missing config means space cannot be judged. The method then
        // reports Healthy without touching the flag.
        if (spaceHealth.FreeSpace == -1 || spaceHealth.DiskSpaceConfig == null)
        {
            return spaceHealth;
        }

        if (spaceHealth.FreeGBs <= spaceHealth.DiskSpaceConfig.DropoutGB)
        {
            spaceHealth.Status = HealthStatus.Warning;
            spaceHealth.StatusString = $"Offline due to low disk space; will go online at {spaceHealth.DiskSpaceConfig.RestoreGB} GB.";
            // If the flag is already set, setting and logging are skipped, so the switch to
            // offline is logged only once.
            if (_storageCenterUtility.SpaceFlagEnabled())
            {
                return spaceHealth;
            }

            _storageCenterUtility.SetSpaceFlag(true);
            _logger.LogError("GetDiskSpaceHealth - Going offline, current free disk space = {FreeGB}GB", spaceHealth.FreeGBs.ToString("0.00"));
        }
        else if (spaceHealth.FreeGBs <= spaceHealth.DiskSpaceConfig.RestoreGB)
        {
            if (_storageCenterUtility.SpaceFlagEnabled())
            {
                spaceHealth.Status = HealthStatus.Warning;
                spaceHealth.StatusString = $"Offline due to low disk space; will go online at {spaceHealth.DiskSpaceConfig.RestoreGB} GB.";
            }
            else
            {
                spaceHealth.Status = HealthStatus.Caution;
                spaceHealth.StatusString = $"Disk space lower than usual; will go offline at {spaceHealth.DiskSpaceConfig.DropoutGB} GB.";
            }
        }
        else
        {
            spaceHealth.Status = HealthStatus.Healthy;
            spaceHealth.StatusString = HealthyStatusString;
            // If the flag is not set there is nothing to restore. This keeps the "going back
            // online" message to one line for each recovery.
            if (!_storageCenterUtility.SpaceFlagEnabled())
            {
                return spaceHealth;
            }

            _storageCenterUtility.SetSpaceFlag(false);
            _logger.LogError("GetDiskSpaceHealth - Going back online, current free disk space = {FreeGB}GB", spaceHealth.FreeGBs.ToString("0.00"));
        }

        return spaceHealth;
    }

    /// <summary>
    /// Returns the daily counters for the given date plus a disk health entry. When storage
    /// location validation fails, no disk config is passed and DiskHealth reports Offline with the
    /// reason. This method applies no disk thresholds of its own.
    /// </summary>
    public HealthStats GetHealthStats(DateTime dateTime)
    {
        var dailyStats = new DailyStats(dateTime);
        var storageOptions = V6Config.Get<StorageCenterOptions>();
        var storageLocationValidation = GetStorageLocationValidation(storageOptions);
        var storageLocationSafe = storageLocationValidation == null || storageLocationValidation.IsValid;
        // The disk config is supplied only when storage is enabled and the location passed
        // validation (or was not validated).
        var spaceHealth = new SpaceHealth(storageOptions.IsEnabled && storageLocationSafe ? Configuration.GetDiskSpaceConfig() : null);
        if (storageLocationValidation != null && !storageLocationValidation.IsValid)
        {
            spaceHealth.Status = HealthStatus.Offline;
            spaceHealth.StatusString = "Unsafe Storage Location: " + storageLocationValidation.Message;
            _logger.LogCritical("{Status}. Diagnostic: {Diagnostic}", spaceHealth.StatusString, storageLocationValidation.Diagnostic);
        }

        var healthStats = new HealthStats
        {
            UploadFiles = dailyStats.UploadFiles,
            DownloadFiles = dailyStats.DownloadFiles,
            UploadBytes = dailyStats.UploadBytes,
            DownloadBytes = dailyStats.DownloadBytes,
            UploadFails = dailyStats.UploadFailures,
            DownloadFails = dailyStats.DownloadFailures,
            DiskHealth = spaceHealth
        };

        return healthStats;
    }

    /// <summary>
    /// Keys are "location|user" pairs that have already been logged, compared case-insensitively.
    /// The field is static, so it is shared by every instance for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> LimitedAccessLogged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// TryAdd succeeds only for the first caller with a given key, so concurrent heartbeats log
    /// each location and user pair once. The diagnostic is a delegate, so it is built only when a
    /// message is written. An empty user name gives a warning, and a named user gives an
    /// information message.
    /// </summary>
    internal static void LogLimitedAccessOnce(ILogger logger, string storageLocation, string storageUserName, Func<string> diagnostic)
    {
        if (!LimitedAccessLogged.TryAdd(storageLocation + "|" + storageUserName, 0))
        {
            return;
        }

        if (string.IsNullOrEmpty(storageUserName))
        {
            logger.LogWarning("The process identity cannot read the Storage Location metadata and no network share credentials are configured; storage I/O fails unless the process identity or the computer account has access. Diagnostic: {Diagnostic}", diagnostic());
        }
        else
        {
            logger.LogInformation("Storage Location validated with limited access for the process identity; storage I/O uses the network share credentials of {StorageUserName}. Diagnostic: {Diagnostic}", storageUserName, diagnostic());
        }
    }

    /// <summary>
    /// Returns a marker string for heartbeat pings. A failed storage location check reports offline
    /// before any cleanup runs. Otherwise abandoned uploads and tasks are cleaned, and then the
    /// online test decides the result.
    /// </summary>
    public string GetHeartbeatStatus()
    {
        //* Heartbeat
        var storageOptions = V6Config.Get<StorageCenterOptions>();
        var storageLocationValidation = GetStorageLocationValidation(storageOptions);
        if (storageLocationValidation != null && !storageLocationValidation.IsValid)
        {
            _logger.LogCritical("Unsafe Storage Location; reporting offline and blocking upload processing: {Reason}. Diagnostic: {Diagnostic}", storageLocationValidation.Message, storageLocationValidation.Diagnostic);
            return "***OFFLINE - HEALTH CHECK FAILED***";
        }

        if (storageLocationValidation != null && storageLocationValidation.ResolvedWithLimitedAccess)
        {
            // Reached only when validation passed with limited access, and logged once for each
            // location and user pair.
            LogLimitedAccessOnce(_logger, storageOptions.StorageLocation, storageOptions.StorageUserName, () => storageLocationValidation.Diagnostic);
        }

        UploadList.CleanAbandonedUploads();

        //* Clean abandoned tasks
        AppStatus.CleanAbandonedTasks();

        //* Test
        if ((Configuration.DisableHealthCheckOnHeartbeat || string.IsNullOrEmpty(storageOptions.StorageCenterId) || !string.IsNullOrEmpty(_meldaRixAuthService.GetMeldaRixUrl()) && CheckStoragePermissions()))
        {
            return "***ONLINE***";
        }

        return "***OFFLINE - HEALTH CHECK FAILED***";
    }

    /// <summary>
    /// Disabled storage counts as passing without touching the file system. Otherwise the wrapper
    /// checks file permissions.
    /// </summary>
    public bool CheckStoragePermissions()
    {
        var storageOptions = V6Config.Get<StorageCenterOptions>();
        LogDisabledStorageWarning(storageOptions);
        return !storageOptions.IsEnabled || _onPremiseWrapper.CheckFilePermissions(true);
    }

    /// <summary>
    /// Returns null for unconfigured or disabled storage, and every caller treats null as valid.
    /// </summary>
    private StorageLocationValidationResult GetStorageLocationValidation(StorageCenterOptions storageOptions)
    {
        LogDisabledStorageWarning(storageOptions);
        if (!storageOptions.IsConfigured || !storageOptions.IsEnabled)
        {
            return null;
        }

        return StorageLocationSecurityPolicy.ValidateForWrite(storageOptions.StorageLocation);
    }

    private void LogDisabledStorageWarning(StorageCenterOptions storageOptions)
    {
        // Logs only for storage that is configured and disabled but still has a location. Exchange
        // returns 0 only on the first call, so later calls write nothing.
        if (storageOptions.IsConfigured && !storageOptions.IsEnabled && !string.IsNullOrWhiteSpace(storageOptions.StorageLocation) && Interlocked.Exchange(ref _disabledStorageWarningLogged, 1) == 0)
        {
            _logger.LogWarning("MeldaRix data is disabled; repository health checks are skipped.");
        }
    }

    /// <summary>
    /// Reports Offline if the temp directory is missing and Healthy otherwise.
    /// </summary>
    private Models.HealthModels.Health CheckHealthForWindowsTemp()
    {
        var status = HealthStatus.Healthy;
        var statusString = HealthyStatusString;
        // Off Windows the system's temp folder stands in for c:\windows\temp.
        var tempDir = MeldaRix.Libraries.Compatibility.IsUnix ? Path.GetTempPath() : "c:\\windows\\temp";
        if (!Directory.Exists(tempDir))
        {
            status = HealthStatus.Offline;
            statusString = "Missing directory " + tempDir;
        }

        return new Models.HealthModels.Health(status, statusString);
    }

    /// <summary>
    /// Counts only tasks whose name starts with "prep" and whose status does not contain
    /// "duplicate", both compared case-insensitively. Task ages in seconds are compared with
    /// LongPrepTaskWarning and LongPrepTaskOffline.
    /// </summary>
    private MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels.TaskHealth GetTaskHealth(List<AppStatus.TaskStatus> activeTasks)
    {
        var prepTasks = activeTasks.Where(task =>
            task.TaskName.ToLower().StartsWith("prep") && !task.Status.ToLower().Contains("duplicate"))
            .ToList();
        var status = HealthStatus.Healthy;
        var statusString = HealthyStatusString;
        var count = prepTasks.Count(task =>
            DateTime.Now.Subtract(task.Started).TotalSeconds > Configuration.LongPrepTaskWarning);
        var countSeriousLongPrep = prepTasks.Count(task =>
            DateTime.Now.Subtract(task.Started).TotalSeconds > Configuration.LongPrepTaskOffline);
        // The oldest prep is the one with the earliest Started time. With no prep tasks the value
        // is 0.
        var oldestPrep = prepTasks.Count > 0 ? (int)DateTime.Now.Subtract(prepTasks.Min(i => i.Started)).TotalSeconds : 0;
        // The serious threshold is checked first: enough preps older than LongPrepTaskOffline give
        // Warning. Otherwise, the number of preps older than LongPrepTaskWarning gives Caution
        // from BusyPrepTaskCountWarning and Warning from BusyPrepTaskCountDropout. For example,
        // with thresholds of 3 and 5, four old preps give Caution and five give Warning.
        if (countSeriousLongPrep >= Configuration.LongPrepTaskCountDropout)
        {
            status = HealthStatus.Warning;
            statusString = $"{countSeriousLongPrep} Download preps > {Configuration.LongPrepTaskOffline / 60} minutes";
            if (Configuration.DisableAutoOffline)
            {
                status = HealthStatus.Caution;
                statusString += "; Auto offline is disabled.";
            }
        }
        else if (count >= Configuration.BusyPrepTaskCountWarning)
        {
            status = HealthStatus.Caution;
            statusString = $"{count} Download preps > {Configuration.LongPrepTaskWarning / 60} minutes";
            if (count >= Configuration.BusyPrepTaskCountDropout)
            {
                status = HealthStatus.Warning;
                statusString = $"{count} Download preps > {Configuration.LongPrepTaskWarning / 60} minutes";
            }
        }

        // Downgrades a Warning from the busy-count branch when auto offline is disabled. The first
        // branch already downgrades its own Warning, so the suffix is not added twice.
        if (status == HealthStatus.Warning && Configuration.DisableAutoOffline)
        {
            status = HealthStatus.Caution;
            statusString += "; Auto offline is disabled.";
        }

        return new MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels.TaskHealth(status, activeTasks.Count, oldestPrep, statusString);
    }

    /// <summary>
    /// Returns Healthy with an empty queue when storage is disabled or deferred uploads are off.
    /// Otherwise the oldest LastWriteTime in the deferred upload folder shows how far behind the
    /// uploader is.
    /// </summary>
    private UploadQueueHealth GetUploadQueueHealth(bool storageEnabled)
    {
        if (!storageEnabled || !PrivateCloudStorageProvider.UseDeferredUploads)
        {
            return new UploadQueueHealth(HealthStatus.Healthy, 0, DateTime.Now, HealthyStatusString);
        }

        var status = HealthStatus.Healthy;
        var statusString = HealthyStatusString;
        // With an empty queue, mostBehind stays at the current time.
        var mostBehind = DateTime.Now;
        var deferredUploadDir = new DirectoryInfo(Configuration.DeferredS3UploadDir);
        var queueFiles =  deferredUploadDir.EnumerateFiles().ToList();
        if (queueFiles.Count > 0)
        {
            mostBehind = queueFiles.Min(i => i.LastWriteTime);
            var minBehind = (int)(DateTime.Now.Subtract(mostBehind).TotalMinutes);
            // S3DeferredQueueOffline is divided by 60 and compared in minutes. With a value of
            // 7200, the queue goes Offline once its oldest file is more than 120 minutes old, and
            // more than 30 minutes gives Caution.
            if (minBehind > Configuration.S3DeferredQueueOffline / 60)
            {
                status = HealthStatus.Offline;
                statusString = "Offline due to stalled S3Uploader";
            }
            else if (minBehind > 30)
            {
                status = HealthStatus.Caution;
                statusString = "S3Uploader is running behind";
            }
        }

        // Disabled auto offline turns Offline into Caution. GetAdvancedStatusHealth then reports
        // it in its second pass instead of returning early.
        if (status == HealthStatus.Offline && Configuration.DisableAutoOffline)
        {
            status = HealthStatus.Caution;
            statusString = "S3Uploader is running behind; Auto offline is disabled.";
        }

        return new UploadQueueHealth(status, queueFiles.Count, mostBehind, statusString);
    }
}

/*
 * Works out the health of this storage center from configuration, daily stats, active tasks, the
 * deferred upload folder, free disk space and a temp directory. GetAdvancedStatusHealth combines
 * these checks after the kill switch. It first returns the first offline-level problem, then, in a
 * second pass in the same order, the first lesser problem, and otherwise the healthy default.
 * GetDiskSpaceHealth reads and writes a space flag held by IStorageCenterUtility, so its result
 * depends on earlier calls. GetHeartbeatStatus runs cleanups before giving a simpler
 * online/offline answer, and GetHealthStats only reports figures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.BusinessLogic.Enums;
using MeldaRix.StorageCenter.BusinessLogic.Models.DiskSpaceConfigModels;
using MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using MeldaRix.StorageCenter.BusinessLogic.Utils;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.HealthService
{
    public class HealthService : IHealthService
    {
        private const string HealthyStatusString = "Healthy";
        private readonly ILogger<HealthService> _logger;
        private readonly IStorageCenterUtility _storageCenterUtility;

        /// <summary>
        /// The parameterless constructor wires in the default logger and utility. The other
        /// constructor takes them for injection and throws ArgumentNullException on null.
        /// </summary>
        public HealthService() : this(new SzcLogger<HealthService>(), new StorageCenterUtility())
        {
        }

        public HealthService(ILogger<HealthService> logger, IStorageCenterUtility storageCenterUtility)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _storageCenterUtility = storageCenterUtility ?? throw new ArgumentNullException(nameof(storageCenterUtility));
        }

        /// <summary>
        /// Advanced status health method
        /// </summary>
        /// <returns>Advanced status health model</returns>
        public AdvancedStatusHealth GetAdvancedStatusHealth()
        {
            var today = new DailyStats(DateTime.Today);
            int numFiles = today.UploadFiles + today.DownloadFiles;
            // Upload and download bytes are summed and divided by 1024^3, so 1,610,612,736 bytes
            // shows as 1.50 GB.
            double gigs = (today.UploadBytes + today.DownloadBytes) / (1024.0 * 1024 * 1024);

            // The list is built once, so the count in the dashboard text and the prep-task
            // analysis below use the same snapshot.
            var activeTasks = AppStatus.GetActiveTasks().ToList();
            string dashboardString = $"{activeTasks.Count} tasks; {numFiles} files, {gigs:0.00} GB today";

            var hs = new AdvancedStatusHealth
            {
                Status = HealthStatus.Healthy,
                StatusString = HealthyStatusString,
                ServerName = Configuration.HostName,
                DashboardString = dashboardString
            };

            // The kill switch wins over everything. It returns Disabled before any other check
            // runs, so the disk-space flag is not updated on this path.
            if (_storageCenterUtility.KillSwitchEnabled())
            {
                hs.Status = HealthStatus.Disabled;
                hs.DashboardString = dashboardString;
                hs.StatusString = "Intentionally disabled via killswitch page";
                return hs;
            }

            // If anything is Offline, return that as top priority
            var uploadQueue = GetUploadQueueHealth();

            // In the first pass only the severe level of each check returns: Offline for the queue
            // and the temp folder, and Warning for disk and tasks.
            if (uploadQueue.Status == HealthStatus.Offline)
            {
                hs.Status = uploadQueue.Status;
                // MinutesBehind is split at 60 into two fields; for an integer value of 135 this
                // shows 2:15.
                hs.DashboardString = $"S3Uploader ({uploadQueue.QueueLength}# / {uploadQueue.MinutesBehind / 60}:{uploadQueue.MinutesBehind % 60:00})";
                hs.StatusString = uploadQueue.StatusString;
                return hs;
            }

            // This call can flip the shared space flag as a side effect. It runs only when the
            // upload queue is not offline.
            var diskSpace = GetDiskSpaceHealth();
            if (diskSpace.Status == HealthStatus.Warning)
            {
                hs.Status = diskSpace.Status;
                hs.DashboardString = $"Low disk space ({diskSpace.FreeGBs:0.00} GB)";
                hs.StatusString = diskSpace.StatusString;
                return hs;
            }

            var taskHealth = GetTaskHealth(activeTasks);
            if (taskHealth.Status == HealthStatus.Warning)
            {
                hs.Status = taskHealth.Status;
                // OldestPrep is split at 60 into two fields, and the :00 format pads the second
                // one to two digits.
                hs.DashboardString = $"{activeTasks.Count} tasks - prep ({taskHealth.OldestPrep / 60}:{taskHealth.OldestPrep % 60:00}); {numFiles} files, {gigs:0.00} GB today";
                hs.StatusString = taskHealth.StatusString;
                if (Configuration.DisableAutoOffline)
                {
                    hs.Status = HealthStatus.Caution;
                }
                return hs;
            }

            // windows temp
            var windowsTemp = CheckHealthForWindowsTemp();
            if (windowsTemp.Status == HealthStatus.Offline)
            {
                hs.Status = windowsTemp.Status;
                hs.DashboardString = windowsTemp.StatusString;
                hs.StatusString = windowsTemp.StatusString;
                return hs;
            }

            // ------------
            //done WITH OFFLINE ISSUES
            // ------------

            if (uploadQueue.Status != HealthStatus.Healthy)
            {
                // In the second pass, anything not Healthy that was not severe, such as Caution,
                // is reported in the same queue, disk, task order. The temp check has no lesser
                // level.
                hs.Status = uploadQueue.Status;
                hs.DashboardString = $"S3Uploader ({uploadQueue.QueueLength}# / {uploadQueue.MinutesBehind / 60}:{uploadQueue.MinutesBehind % 60:00})";
                hs.StatusString = uploadQueue.StatusString;
                return hs;
            }
            if (diskSpace.Status != HealthStatus.Healthy)
            {
                hs.Status = diskSpace.Status;
                hs.DashboardString = $"Low disk space ({diskSpace.FreeGBs:0.00} GB)";
                hs.StatusString = diskSpace.StatusString;
                return hs;
            }
            if (taskHealth.Status != HealthStatus.Healthy)
            {
                hs.Status = taskHealth.Status;
                hs.DashboardString = $"{activeTasks.Count} tasks - prep ({taskHealth.OldestPrep / 60}:{taskHealth.OldestPrep % 60:00}); {numFiles} files, {gigs:0.00} GB today";
                hs.StatusString = taskHealth.StatusString;
                return hs;
            }

            // This is reached only when every check is Healthy, and it returns the defaults set
            // above.
            return hs;
        }

        /// <summary>
        /// Disk space health method
        /// See if we are dangerously out of disk space
        /// </summary>
        /// <returns>SpaceHealth</returns>
        public SpaceHealth GetDiskSpaceHealth()
        {
            var space = new SpaceHealth(Configuration.GetDiskSpaceConfig())
            {
                Status = HealthStatus.Healthy,
                StatusString = HealthyStatusString
            };
            // With free space of -1 or no config, the thresholds cannot be applied. The healthy
            // default is returned and the flag is left as it is.
            if (space.FreeSpace == -1 || space.DiskSpaceConfig == null)
            {
                return space;
            }

            // Two thresholds give hysteresis. With DropoutGB 5 and RestoreGB 10: 4 GB free gives
            // Warning and sets the flag. 7 GB stays at Warning while the flag is set, but is only
            // Caution otherwise. 12 GB returns to Healthy and clears the flag.
            if (space.FreeGBs <= space.DiskSpaceConfig.DropoutGB)
            {
                space.Status = HealthStatus.Warning;
                space.StatusString = $"Offline due to low disk space; will go online at {space.DiskSpaceConfig.RestoreGB} GB.";
                // Checking the flag first means the error log and the flag write happen once per
                // transition, not on every poll.
                if (!_storageCenterUtility.SpaceFlagEnabled())
                {
                    _storageCenterUtility.SetSpaceFlag(true);
                    _logger.LogError("GetDiskSpaceHealth - Going offline, current free disk space = {FreeGB}GB", space.FreeGBs.ToString("0.00"));
                }
            }
            else if (space.FreeGBs <= space.DiskSpaceConfig.RestoreGB)
            {
                if (_storageCenterUtility.SpaceFlagEnabled())
                {
                    space.Status = HealthStatus.Warning;
                    space.StatusString = $"Offline due to low disk space; will go online at {space.DiskSpaceConfig.RestoreGB} GB.";
                }
                else
                {
                    space.Status = HealthStatus.Caution;
                    space.StatusString = $"Disk space lower than usual; will go offline at {space.DiskSpaceConfig.DropoutGB} GB.";
                }
            }
            else
            {
                space.Status = HealthStatus.Healthy;
                space.StatusString = HealthyStatusString;
                if (_storageCenterUtility.SpaceFlagEnabled())
                {
                    _storageCenterUtility.SetSpaceFlag(false);
                    _logger.LogError("GetDiskSpaceHealth - Going back online, current free disk space = {FreeGB}GB", space.FreeGBs.ToString("0.00"));
                }
            }
            return space;
        }

        /// <summary>
        /// Health stats method
        /// </summary>
        /// <param name="dateTime">DateTime object</param>
        /// <returns>The information for the most basic health check</returns>
        public HealthStats GetHealthStats(DateTime dateTime)
        {
            var today = new DailyStats(dateTime);
            // The SpaceHealth is built without the threshold evaluation of GetDiskSpaceHealth, so
            // the space flag is neither read nor changed here.
            var diskSpace = new SpaceHealth(Configuration.GetDiskSpaceConfig());
            return new HealthStats
            {
                UploadFiles = today.UploadFiles,
                DownloadFiles = today.DownloadFiles,
                UploadBytes = today.UploadBytes,
                DownloadBytes = today.DownloadBytes,
                UploadFails = today.UploadFailures,
                DownloadFails = today.DownloadFailures,
                DiskHealth = diskSpace
            };
        }

        /// <summary>
        /// Heartbeat status method
        /// </summary>
        /// <returns>Returns a string indicating whether this Storage Center is healthy or not</returns>
        public string GetHeartbeatStatus()
        {
            // Both cleanups run on every heartbeat, before the online decision.
            UploadList.CleanAbandonedUploads();
            AppStatus.CleanAbandonedTasks();
            
            var api = new MeldaRixAuthService();

            // The result is online when the check is disabled or no StorageCenterId is set.
            // Otherwise the service URL must be non-empty, and only then does short-circuit
            // evaluation run the file-permission check.
            if (Configuration.DisableHealthCheckOnHeartbeat
                || string.IsNullOrEmpty(V6Config.Get<Common.Configuration.StorageCenterOptions>().StorageCenterId)
                || (!string.IsNullOrEmpty(api.GetMeldaRixUrl()) && StorageCenterIsHealthy()))
            {
                return "***ONLINE***";
            }
            return "***OFFLINE - HEALTH CHECK FAILED***";
        }

        /// <summary>
        /// Storage center is healthy method
        /// </summary>
        /// <returns>Bool of if asp.net is healthy</returns>
        private bool StorageCenterIsHealthy()
        { 
            return OnPremise.CheckFilePermissions(true);
        }

        /// <summary>
        /// Health check windows temp method
        /// </summary>
        /// <returns>Small helper method to return healthy if c:\windows\temp exists</returns>
        private Health CheckHealthForWindowsTemp()
        {
            var healthStatus = HealthStatus.Healthy;
            string statusString = HealthyStatusString;
            // This is a fixed path. If it is missing, the result is Offline, which the combined
            // check treats as severe.
            if (!Directory.Exists(@"c:\windows\temp"))
            {
                healthStatus = HealthStatus.Offline;
                statusString = @"Missing directory c:\windows\temp";
            }
            return new Health(healthStatus, statusString);
        }

        /// <summary>
        /// Task health method
        /// I consider downloads to be more important, since uploads will just be queued up on S3.  Downloads Must Download!
        /// </summary>
        private TaskHealth GetTaskHealth(List<AppStatus.TaskStatus> activeTasks)
        {
            // A prep task is one whose name starts with "prep", ignoring case, and whose status
            // does not mention "duplicate". Other active tasks are ignored by the thresholds but
            // still counted in the returned result.
            var prepTasks = activeTasks.Where(task => task.TaskName.ToLower().StartsWith("prep") && !task.Status.ToLower().Contains("duplicate")).ToList();

            // Manage the first warning level - a few minutes
            HealthStatus healthStatus = HealthStatus.Healthy;
            string statusString = HealthyStatusString;
            // Task ages are compared in seconds against the two thresholds. The messages below
            // divide those thresholds by 60 to show minutes.
            int countBusyThresh = prepTasks.Count(task => DateTime.Now.Subtract(task.Started).TotalSeconds > Configuration.LongPrepTaskWarning);
            int countFullThresh = prepTasks.Count(task => DateTime.Now.Subtract(task.Started).TotalSeconds > Configuration.LongPrepTaskOffline);

            // This is the age in seconds of the earliest-started prep task, or 0 when there are
            // none, which also avoids calling Min on an empty list.
            int tasksOldest = prepTasks.Count > 0 ? (int)DateTime.Now.Subtract(prepTasks.Min(i => i.Started)).TotalSeconds : 0;
            // Enough tasks past the long threshold give Warning. Otherwise, tasks past the shorter
            // threshold give Caution once BusyPrepTaskCountWarning is reached and Warning once
            // BusyPrepTaskCountDropout is reached. For example, with 3 and 5, four busy tasks give
            // Caution and six give Warning.
            if (countFullThresh >= Configuration.LongPrepTaskCountDropout)
            {
                healthStatus = HealthStatus.Warning;
                statusString = $"{countFullThresh} Download preps > {Configuration.LongPrepTaskOffline / 60} minutes";
                if (Configuration.DisableAutoOffline)
                {
                    healthStatus = HealthStatus.Caution;
                    statusString += "; Auto offline is disabled.";
                }
            }
            else if (countBusyThresh >= Configuration.BusyPrepTaskCountWarning)
            {
                healthStatus = HealthStatus.Caution;
                statusString = $"{countBusyThresh} Download preps > {Configuration.LongPrepTaskWarning / 60} minutes";
                if (countBusyThresh >= Configuration.BusyPrepTaskCountDropout)
                {
                    healthStatus = HealthStatus.Warning;
                    statusString = $"{countBusyThresh} Download preps > {Configuration.LongPrepTaskWarning / 60} minutes";
                }
            }
            // With auto offline disabled, a Warning from the busy branch is lowered to Caution and
            // the note is appended. The first branch has already lowered its own result.
            if (healthStatus == HealthStatus.Warning && Configuration.DisableAutoOffline)
            {
                healthStatus = HealthStatus.Caution;
                statusString += "; Auto offline is disabled.";
            }
            return new TaskHealth(healthStatus, activeTasks.Count, tasksOldest, statusString);
        }

        /// <summary>
        /// Upload queue health method
        /// </summary>
        /// <returns>Upload queue health model</returns>
        private UploadQueueHealth GetUploadQueueHealth()
        {
            // Without deferred uploads there is no queue to inspect, so the result is healthy with
            // zero entries.
            if (!PrivateCloudStorageProvider.UseDeferredUploads)
            {
                return new UploadQueueHealth(HealthStatus.Healthy, 0, DateTime.Now, HealthyStatusString);
            }

            HealthStatus healthStatus = HealthStatus.Healthy;
            string statusString = HealthyStatusString;
            // This stays at now when the folder is empty, so the delay is zero.
            DateTime oldestUpload = DateTime.Now;

            var dir = new DirectoryInfo(Configuration.DeferredS3UploadDir);

            List<FileInfo> uploads = dir.EnumerateFiles().ToList();
            if (uploads.Count > 0)
            {
                oldestUpload = uploads.Min(i => i.LastWriteTime);
                int delayMinutes = (int)DateTime.Now.Subtract(oldestUpload).TotalMinutes;
                // The offline limit is configured in seconds and converted to minutes. With 7200
                // the limit is 120, so a file 45 minutes old gives Caution (past the fixed 30) and
                // one 130 minutes old gives Offline.
                if (delayMinutes > Configuration.S3DeferredQueueOffline / 60)
                {
                    healthStatus = HealthStatus.Offline;
                    statusString = "Offline due to stalled S3Uploader";
                }
                else if (delayMinutes > 30)
                {
                    healthStatus = HealthStatus.Caution;
                    statusString = "S3Uploader is running behind";
                }
            }
            // Disabling auto offline lowers Offline to Caution, so the combined check does not
            // return it in its first pass.
            if (healthStatus == HealthStatus.Offline && Configuration.DisableAutoOffline)
            {
                healthStatus = HealthStatus.Caution;
                statusString = "S3Uploader is running behind; Auto offline is disabled.";
            }
            return new UploadQueueHealth(healthStatus, uploads.Count, oldestUpload, statusString);
        }
    }
}

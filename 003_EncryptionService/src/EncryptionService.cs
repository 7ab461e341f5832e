/*
 * Runs a Windows service that encrypts the files named by items in a storage queue, only inside a
 * daily time window and only on the storage center that holds a shared lock. OnStart evaluates
 * settings and calls ServiceInitAsync, which creates the queue and arms a one-shot static timer.
 * Each timer firing either re-runs initialisation or calls StartAsync, which takes the lock,
 * enqueues work, encrypts it batch by batch and re-arms the timer. Progress and coordination live
 * in files under the storage location: keys in EncryptionServiceSettings.txt,
 * CurrentBatchStatus.txt and FailedItems.txt. Collaborators are built lazily by properties that
 * tests or callers can replace.
 */
using EncryptionService.Constants.Enums;
using EncryptionService.Helpers;
using EncryptionService.Models;
using EncryptionService.Services;
using EncryptionService.Services.CloudStorageOperations;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;

namespace EncryptionService
{
    [ExcludeFromCodeCoverage]
    public class EncryptionService : ServiceBase
    {
        /// <summary>
        /// Item-blob key holding the attempt count as a decimal string; an absent key counts as 0
        /// attempts.
        /// </summary>
        private const string RetryCountKey = "retrycount";
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IApiHelper _apiHelper;
        private readonly IConfigServiceWrapper _configServiceWrapper;
        private readonly IUtils _utils;
        private IEvaluateEncryptionSettings _evaluateEncryptionSettings;

        private readonly IFileDownloaderService _fileDownloaderService;

        private readonly ICloudStorageOpService _cloudStorageOpService;
        /// <summary>
        /// Set only from EnqueueItemsAsync inside StartAsync and kept across timer runs, so the
        /// completion check also sees the result of an earlier enqueue.
        /// </summary>
        private EncryptionStatus EncryptionStatus;

        /// <summary>
        /// Once true, OnStop deletes the encrypted working folder and batch file, and the next
        /// StartService timer event stops instead of running.
        /// </summary>
        private bool IsEncryptionComplete = false;

        /// <summary>
        /// Static, so there is one timer per process; StartTimer swaps which Elapsed handler is
        /// attached to it.
        /// </summary>
        private static System.Timers.Timer EncryptionTimer = new System.Timers.Timer();

        private IFileEncrypter _fileEncrypter;
        private IChecksumCalculatorService _checksumCalculatorService;
        private IFileEncryptionService _fileEncryptionService;
        private IQueueManager _queueManager;
        private IFileEncryptionQueueManagementService _fileEncryptionQueueManagementService;

        public EncryptionService(
            IEvaluateEncryptionSettings evaluateEncryptionSettings,
            IOnPremiseWrapper onPremiseWrapper,
            IApiHelper apiHelper,
            IConfigServiceWrapper configServiceWrapper,
            IFileDownloaderService fileDownloaderService,
            ICloudStorageOpService cloudStorageOpService,
            IUtils utils)
        {
            InitializeComponent();
            _onPremiseWrapper = onPremiseWrapper;
            _evaluateEncryptionSettings = evaluateEncryptionSettings;
            _apiHelper = apiHelper;
            _configServiceWrapper = configServiceWrapper;
            _fileDownloaderService = fileDownloaderService;
            _cloudStorageOpService = cloudStorageOpService;
            _utils = utils;
        }

        /// <summary>
        /// Each lazy property creates its default on first get; a value assigned through the setter
        /// before that first get is used instead.
        /// </summary>
        public IFileEncrypter FileEncrypter
        {
            get => this._fileEncrypter ?? (this._fileEncrypter = new FileEncrypter());
            set => this._fileEncrypter = value;
        }
        public IChecksumCalculatorService ChecksumCalculatorService
        {
            get => this._checksumCalculatorService ??
                   (this._checksumCalculatorService = new ChecksumCalculatorService());
            set => this._checksumCalculatorService = value;
        }

        public IFileEncryptionService FileEncryptionService
        {
            // Built through the FileEncrypter and ChecksumCalculatorService properties, so
            // substitutes assigned to them earlier are passed in here.
            get => this._fileEncryptionService ?? (this._fileEncryptionService =
                                                       new FileEncryptionService(this.FileEncrypter, this._onPremiseWrapper,
                                                           this._apiHelper, this._fileDownloaderService,
                                                           this.ChecksumCalculatorService, _cloudStorageOpService));
            set => this._fileEncryptionService = value;
        }

        public IQueueManager QueueManager
        {
            // The StorageCenterID registry value is read once, when the queue manager is first
            // needed.
            get => this._queueManager ?? (this._queueManager =
                                              new QueueManager(new Wrappers.QueueSvcHelpersWrapper(),
                                                  this._onPremiseWrapper.GetRegistryValue("StorageCenterID", null),
                                                  "FIPS-KEY-PLACEHOLDER"));
            set => this._queueManager = value;
        }

        public IFileEncryptionQueueManagementService FileEncryptionQueueManagementService
        {
            get => this._fileEncryptionQueueManagementService ?? (this._fileEncryptionQueueManagementService =
                                                                      new FileEncryptionQueueManagementService(
                                                                          this._apiHelper, this.QueueManager, this._onPremiseWrapper, this._utils));
            set => this._fileEncryptionQueueManagementService = value;
        }

        /// <summary>
        /// Both calls are blocked on, so OnStart returns only after settings evaluation and
        /// initialisation, including any queue creation retries, have finished.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, "Encryption Service started");
            this._evaluateEncryptionSettings.StartEncryptionServiceAsync().GetAwaiter().GetResult();
            this.ServiceInitAsync().GetAwaiter().GetResult();
        }

        protected override void OnStop()
        {
            LogManager.WriteLog1(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"{nameof(EncryptionService)}::OnStop Enter");
            // The timer is static and may already be disposed by an earlier stop, so it is stopped
            // and disposed only when present.
            if (EncryptionTimer != null)
            {
                EncryptionTimer.Stop();
                EncryptionTimer.Dispose();
            }

            var storageLocation = _onPremiseWrapper.GetStorageLocation();
            var lockedSc = _onPremiseWrapper.ReadKeyFromFile("LockedSCID", storageLocation, "EncryptionServiceSettings.txt");
            // The lock is cleared only when this storage center holds it, leaving another center's
            // lock in place; clearing it lets any center claim the next run.
            if (lockedSc == _onPremiseWrapper.GetRegistryValue("StorageCenterID", null))
            {
                _utils.SetConfigValues("LockedSCID", string.Empty, storageLocation, "EncryptionServiceSettings.txt", RetryAttempt: 3);
            }

            // Working files are kept when encryption is unfinished so a later run can continue
            // from them.
            if (IsEncryptionComplete)
            {
                var persistentFolderPath = Path.Combine(storageLocation, "persistentstorage-encrypted");
                if (Directory.Exists(persistentFolderPath))
                {
                    Directory.Delete(persistentFolderPath, true);
                }
                var currentBatchFilePath = Path.Combine(storageLocation, "CurrentBatchStatus.txt");
                if (File.Exists(currentBatchFilePath))
                {
                    File.Delete(currentBatchFilePath);
                }
            }
            Dispose();
            LogManager.WriteLog1(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"{nameof(EncryptionService)}::OnStop Exit");
            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, "Encryption Service stopped");
        }

        /// <summary>
        /// Fetches up to FileBatchSize queue items and processes them one after another; a null
        /// result means there is nothing to do.
        /// </summary>
        private async Task StartEncryptionAsync()
        {
            try
            {
                // Read once per batch, so every item in the batch uses the same algorithm choice.
                var useAES = Configuration.UseAESEncryptionByDefault;
                var nextItems = this.QueueManager.GetQueueItems(Configurations.FileBatchSize);
                if (nextItems == null)
                {
                    return;
                }

                foreach (var item in nextItems)
                {
                    ProcessItem(item, useAES);
                }
            }
            catch (Exception error)
            {
                // Any exception escaping ProcessItem stops the rest of this batch; the delay of
                // EncryptionTimerValue ms keeps the caller's loop from retrying at once.
                LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR,
                    $"Exception occured while processing files: Exception{error}");
                await Task.Delay(Configurations.EncryptionTimerValue);
            }
        }

        /// <summary>
        /// Each attempt ends in one of three ways: dropped and logged as failed, encrypted and
        /// deleted, or reinserted with a higher retry count.
        /// </summary>
        private void ProcessItem(QueueItem queueItem, bool useAES = true)
        {
            LogManager.WriteLog1(LogLevel.LOG_ERROR, LogMessageType.INFORMATION, "Processing QueueItem " + queueItem.Item.QItemID);
            // This parse runs before the try block, so a non-numeric count throws up to
            // StartEncryptionAsync's catch.
            var retryCount = queueItem.Item.GetFromItemBlob(RetryCountKey) == null ? 0 : int.Parse(queueItem.Item.GetFromItemBlob(RetryCountKey));
            try
            {
                // With MaximumRetryCount 3, failed attempts at counts 0, 1 and 2 raise the count
                // to 3, and the next pickup drops the item here without trying again.
                if (retryCount >= Configurations.MaximumRetryCount)
                {
                    // item will never be processed and so just delete it from the queue
                    LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.WARNING,
                        "Maximum retry count exhausted for item: " + queueItem.Item.QItemID);
                    // Batch status lines have the form id=-1 for a dropped item and id=1 for an
                    // encrypted one.
                    File.AppendAllLines(Path.Combine(this._onPremiseWrapper.GetStorageLocation(), "CurrentBatchStatus.txt"),
                        new List<string> { $"{queueItem.Item.QItemID}={-1}" });
                    File.AppendAllLines(Path.Combine(this._onPremiseWrapper.GetStorageLocation(), "FailedItems.txt"),
                        new List<string> { queueItem.Item.QItemID });

                    // The failed item is recorded both in the batch status and in the failed items list;
                    // the latter gives the count of files that could not be encrypted
                    this.QueueManager.DeleteQueueItem(queueItem.Item);
                    return;
                }

                // Failing to lock the item counts as a failed attempt, the same as a failed
                // encryption.
                if (this.QueueManager.LockQueueItem(queueItem.Item))
                {
                    if (this.FileEncryptionService.EncryptItemAsync(queueItem, useAES).GetAwaiter()
                        .GetResult())
                    {
                        // encryption was successful delete from queue. Store upload batch details on block storage
                        File.AppendAllLines(Path.Combine(this._onPremiseWrapper.GetStorageLocation(), "CurrentBatchStatus.txt"),
                            new List<string> { $"{queueItem.Item.QItemID}={1}" });
                        this.QueueManager.DeleteQueueItem(queueItem.Item);
                    }
                    else
                    {
                        this.UpdateRetryCount(queueItem, retryCount + 1);
                    }
                }
                else
                {
                    this.UpdateRetryCount(queueItem, retryCount + 1);
                }
            }
            catch (Exception error)
            {
                LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR,
                    $"Exception occured while encrypting item: {queueItem.Item.QItemID} Exception: {error}");
                this.UpdateRetryCount(queueItem, retryCount + 1);
            }
        }

        /// <summary>
        /// The count is written into the item blob, then the stored item is deleted and inserted
        /// again so the queue holds the updated blob.
        /// </summary>
        private void UpdateRetryCount(QueueItem item, int retryCount)
        {
            item.Item.AddToItemBlob(RetryCountKey, retryCount.ToString());
            this.QueueManager.DeleteQueueItem(item.Item);
            this.QueueManager.InsertQueueItem(item.Item);
            LogManager.WriteLog1(LogLevel.LOG_ERROR, LogMessageType.ERROR, $"Updated: {item.Item.QItemID} with RetryCount {retryCount}");
        }

        /// <summary>
        /// True only when the settings file exists, startEncryptionService parses as true and
        /// encryptionServiceDone does not parse as true; a missing file or any exception gives
        /// false.
        /// </summary>
        private bool ShouldEncryptionStart()
        {
            try
            {
                // This method takes the folder from the StorageLocation registry value, while
                // others call GetStorageLocation.
                var storageLocation = this._onPremiseWrapper.GetRegistryValue("StorageLocation", null);
                var jsonFileExists = File.Exists(Path.Combine(storageLocation, "EncryptionServiceSettings.txt"));
                if (!jsonFileExists)
                {
                    LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR,
                        "Encryption Setting file not present. Cant start encryption.");
                    return false;
                }

                // A failed TryParse leaves the out value false, so a missing or unparsable key
                // reads as false.
                var shouldStartEncryption = bool.TryParse(_onPremiseWrapper.ReadKeyFromFile("startEncryptionService", storageLocation, "EncryptionServiceSettings.txt"), out var started) & started;
                var hasEncryptionFinished = bool.TryParse(_onPremiseWrapper.ReadKeyFromFile("encryptionServiceDone", storageLocation, "EncryptionServiceSettings.txt"), out var isDone) & isDone;
                return shouldStartEncryption && !hasEncryptionFinished;
            }
            catch (Exception)
            {
                LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR, $"Exception occured could not fetch startEncryption or encryptionDone");
                return false;
            }
        }

        /// <summary>
        /// Parses startTime and stopTime as HH:mm; the date part of each result is the date at
        /// parse time, and only the time of day is used afterwards.
        /// </summary>
        private (DateTime startTime, DateTime endTime) GetStartAndEndTime()
        {
            try
            {
                var storageLocation = this._onPremiseWrapper.GetRegistryValue("StorageLocation", null);
                var startFetched = DateTime.TryParseExact(_onPremiseWrapper.ReadKeyFromFile("startTime", storageLocation, "EncryptionServiceSettings.txt"), "HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var start);

                if (!startFetched)
                {
                    LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR,
                        $"Not able to fetch Start Time from disk. Raising exception.");
                    throw new InvalidOperationException("Not able to fetch Start Time from disk.");
                }

                var endFetched = DateTime.TryParseExact(_onPremiseWrapper.ReadKeyFromFile("stopTime", storageLocation, "EncryptionServiceSettings.txt"), "HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var end);

                if (!endFetched)
                {
                    LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR,
                        $"Not able to fetch End Time from disk. Raising exception.");
                    throw new InvalidOperationException("Not able to fetch End Time from disk.");
                }

                LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"Found Start time: {start.TimeOfDay}, and End time: {end.TimeOfDay}");
                return (start, end);
            }
            catch (Exception)
            {
                LogManager.WriteLog(LogLevel.LOG_ERROR, LogMessageType.ERROR, $"Exception occured could not fetch StartTime and EndTime");
                // With both values at MinValue, IsUnderRunningHours takes the same-day branch and
                // needs the current minute to be above and below 0 at once, so the run loop does
                // not start.
                return (DateTime.MinValue, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Example for 22:00 to 08:00: start 1320, end 480; at 02:00 the current 120 is below 480,
        /// so true; at 12:00 the current 720 meets neither test, so false.
        /// </summary>
        private bool IsUnderRunningHours(DateTime startTime, DateTime endTime)
        {
            // Clock represents run time as a minute value ex. 7 AM is 420. So we need to extract the minutes from start and end time
            //e.g. Start 7 AM end 7 PM. In this case start time is less than end time hence current time has to be less than the end time and greater than start time
            // e.g. Start 10 PM end 8 AM. In this case start time is grater than end time hence given to conditions need to be checked. 1. if the current time is after the start time or, 2. if the current time is before end time (like 2 AM) it counts.
            var startMinutes = startTime.TimeOfDay.TotalMinutes;
            var endMinutes = endTime.TimeOfDay.TotalMinutes;
            var currentTimeMinutes = DateTime.Now.TimeOfDay.TotalMinutes;

            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"IsUnderRunningHoursCheck - Start time: {startMinutes}, Current time: {currentTimeMinutes} and End time {endMinutes}");
            // Both values come from parses made moments apart and share a date, so this compares
            // times of day; equal start and end fall to the else branch and never return true.
            if (startTime > endTime)
            {
                if (currentTimeMinutes > startMinutes) return true;
                if (endMinutes > currentTimeMinutes) return true;
            }
            else
            {
                // Comparisons are strict, so the exact start and end minutes count as outside the
                // window.
                if (currentTimeMinutes > startMinutes && endMinutes > currentTimeMinutes) return true;
            }
            return false;
        }

        // Get the lock for this service for this Storage Center
        private bool GetLock()
        {
            try
            {
                // Check the Encryption status file to determine which SC has the lock for the current run
                var storageLocation = this._onPremiseWrapper.GetStorageLocation();
                var currentSC = this._onPremiseWrapper.GetRegistryValue("StorageCenterID", null);

                var lockedSC = this._onPremiseWrapper.ReadKeyFromFile("LockedSCID", storageLocation, "EncryptionServiceSettings.txt", true);

                LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION,
                    "LockedSCID - " + lockedSC);

                // An empty LockedSCID means the lock is free; this center claims it by writing its
                // own StorageCenterID into the settings file.
                if (string.IsNullOrEmpty(lockedSC))
                {
                    // No SC has acquired the lock. Get the lock for this SC and start the service
                    if (!this._utils.SetConfigValues("LockedSCID", currentSC, storageLocation, "EncryptionServiceSettings.txt"))
                    {
                        // unable to set this SC as locked. perhaps other Encryption Service is about to set lockedSCId
                        return false;
                    }
                    return true;
                }
                else if (lockedSC == currentSC) return true; // we already have the lock
            }
            catch (Exception error)
            {
                LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION,
                    $"Exception thrown while locking, Message - {error.Message}");
            }

            // Reached when another center holds the lock or an exception was logged, so the run is
            // skipped.
            return false;
        }

        // when restart is set, the timer is started and the run happens when it elapses
        private void StartAsync(bool restart)
        {
            // A restart only arms the 15-second StartService timer; its handler calls back here
            // with restart false.
            if (restart)
            {
                this.StartTimer(TimerState.Restart);
                return;
            }

            // acquire the lock for this run
            if (!GetLock())
            {
                // Another SC is already downloading. This service will skip for this run.
                // Restart the timer and move the service to running state
                this.StartTimer(TimerState.NormalRun);
                return;
            }

            var start = this.ShouldEncryptionStart();
            var timingInformation = this.GetStartAndEndTime();
            // The flags and the window are read again after every batch, so changes to the
            // settings file take effect between batches.
            while (start && this.IsUnderRunningHours(timingInformation.startTime, timingInformation.endTime))
            {
                // A null result compares as not equal to 0, so new items are enqueued only when
                // the queue returns an empty list.
                if (this.QueueManager.GetQueueItems(Configurations.FileBatchSize)?.Count == 0)
                {
                    // We would want to enqueue only when the previous items in queue are done.
                    this.EncryptionStatus =
                        this.FileEncryptionQueueManagementService.EnqueueItemsAsync().GetAwaiter().GetResult();
                    // A paused or failed enqueue ends this run; the timer at the end still
                    // schedules the next one.
                    if (this.EncryptionStatus.Equals(EncryptionStatus.Paused) ||
                        this.EncryptionStatus.Equals(EncryptionStatus.Error))
                    {
                        break;
                    }
                }

                this.StartEncryptionAsync().GetAwaiter().GetResult();
                // Finished only when enqueueing reported Completed and the queue is empty; the
                // flag written to the settings file makes later checks in ShouldEncryptionStart
                // and the StartService handler see the work as done.
                if (this.EncryptionStatus.Equals(EncryptionStatus.Completed) &&
                    this.QueueManager.GetQueueItems(Configurations.FileBatchSize)?.Count == 0)
                {
                    this.IsEncryptionComplete = true;
                    _onPremiseWrapper.StoreKeyOnDisk("encryptionServiceDone", "true",
                        _onPremiseWrapper.GetStorageLocation(), "EncryptionServiceSettings.txt");
                    LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION,
                        $"Changing status of encryptionServiceDone to true");
                    break;
                }

                start = this.ShouldEncryptionStart();
                timingInformation = this.GetStartAndEndTime();
            }

            // Every path that reaches here re-arms the timer with the NormalRun interval, keeping
            // whichever handler is attached.
            this.StartTimer(TimerState.NormalRun);
        }

        /// <summary>
        /// Waits while the configuration service is not configured or the IsEncryptionNeeded key is
        /// empty, by arming the init timer to call this method again.
        /// </summary>
        private async Task ServiceInitAsync()
        {
            if (this._configServiceWrapper.IsCSConfigured())
            {
                LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"ServiceInitAsync IsCSConfigured - true");
                string storageLocation = this._onPremiseWrapper.GetStorageLocation();
                string isNeededStr = this._onPremiseWrapper.ReadKeyFromFile("IsEncryptionNeeded", storageLocation, "EncryptionServiceSettings.txt");

                if (String.IsNullOrEmpty(isNeededStr))
                {
                    // unable to determine if encryption is needed yet, check again when the timer elapses
                    LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"ServiceInitAsync Encryption Needed Flag is null or empty");
                    this.StartTimer(TimerState.InIt);
                }
                else
                {
                    bool success = Boolean.TryParse(isNeededStr, out var needed);
                    if (success && needed)
                    {
                        // Example: with a limit of 3 and every attempt failing, CreateQueue is
                        // tried three times with about 6 seconds of delay in total.
                        var queueCreationRetryCount = Configurations.QueueCreationMaximumRetryCount;
                        var wasQueueCreationSuccess = false;
                        while (!wasQueueCreationSuccess && queueCreationRetryCount > 0)
                        {
                            wasQueueCreationSuccess = this.QueueManager.CreateQueue("EncryptionQueue");
                            queueCreationRetryCount--;
                            // The delay follows every attempt, including a successful one.
                            await Task.Delay(2 * 1000); // 2 seconds
                        }

                        if (wasQueueCreationSuccess)
                            this.StartAsync(restart: true);
                        else
                        {
                            // Unable to create a queue, there is something wrong with the current setup
                            // stopping the service, once the core issue is fixed and the service would be manually
                            // restarted after then
                            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.ERROR, $"ServiceInitAsync Unable to create queue for encryption service. Stopping encryption service, restart it to try again");
                            // Stop runs OnStop, so the lock is released and the timer
                            // disposed, and the service manager sees the service as stopped.
                            this.Stop();
                        }
                    }
                    else
                    {
                        // No need to encrypt. Move forward with the complete flow and determine when to start the service
                        IsEncryptionComplete = true;
                        LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"ServiceInitAsync Encryption not required, going to Service Stop flow");
                        this.StartTimer(state: TimerState.NormalRun);
                    }
                }
            }
            else
            {
                LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"ServiceInitAsync IsCSConfigured - false");
                this.StartTimer(TimerState.InIt);
            }
        }

        //Service will be restart, On timed event restarts the service itself, so service can re-evaluate the App Config status and accordinly start encryption if allowed.
        private void OnTimedEventStartService(object source, ElapsedEventArgs e)
        {
            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"OnTimedEventStartService EncryptionService:OnTimedEventStartService event triggerd");
            var encryptionDone = _onPremiseWrapper.ReadKeyFromFile("encryptionServiceDone", _onPremiseWrapper.GetStorageLocation(), "EncryptionServiceSettings.txt");
            // The done flag is read from the settings file as well, so completion recorded before
            // a service restart also stops the service.
            if (IsEncryptionComplete || (bool.TryParse(encryptionDone, out var done) && done))
            {
                this.IsEncryptionComplete = true;
                // OnStop is called directly on the timer thread, running the stop steps without
                // going through the service controller.
                OnStop();
            }
            else
            {
                this.StartAsync(restart: false);
            }
        }

        //Service will be restart, On timed event restarts the service itself, so service can re-evaluate the App Config
        private void OnTimedEventInit(object source, ElapsedEventArgs e)
        {
            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"OnTimedEventInit EncryptionService:OnTimedEventInit event triggerd");
            // Blocks the timer thread until initialisation has finished.
            this.ServiceInitAsync().GetAwaiter().GetResult();
        }

        private void StartTimer(TimerState state)
        {
            LogManager.WriteLog(LogLevel.LOG_INFORMATION, LogMessageType.INFORMATION, $"{nameof(StartTimer)} EncryptionService:StartTimer - {state}");
            // With AutoReset false the timer fires once, so every handler path must arm it again
            // or stop the service.
            if (state.Equals(TimerState.InIt))
            {
                // Earlier handlers are removed first, so only one handler runs when the timer fires.
                EncryptionTimer.Elapsed -= OnTimedEventInit;
                EncryptionTimer.Elapsed -= OnTimedEventStartService;
                EncryptionTimer.Elapsed += OnTimedEventInit;
                EncryptionTimer.Interval = TimeSpan.FromHours(Configurations.TimerInHours).TotalMilliseconds;
            }
            else if (state.Equals(TimerState.Restart))
            {
                EncryptionTimer.Elapsed -= OnTimedEventInit;
                EncryptionTimer.Elapsed -= OnTimedEventStartService;
                EncryptionTimer.Elapsed += OnTimedEventStartService;
                // A short delay before the first encryption run after initialisation succeeds.
                EncryptionTimer.Interval = TimeSpan.FromSeconds(15).TotalMilliseconds; //15 seconds is time interval to restart the service
            }
            else
            {
                // NormalRun changes only the interval; the handler attached by the last InIt or
                // Restart call stays in place.
                EncryptionTimer.Interval = TimeSpan.FromMinutes(15).TotalMilliseconds; ; //15 mins is time interval to restart the service
            }

            EncryptionTimer.AutoReset = false;
            EncryptionTimer.Start();
        }

        private enum TimerState
        {
            InIt,
            Restart,
            NormalRun
        }
  
        /// <summary>
        /// Releases the component container created in InitializeComponent before the base service
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components;

        /// <summary>
        /// The service name set here is the name the service controller uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Encryption Service";
        }
    }
}

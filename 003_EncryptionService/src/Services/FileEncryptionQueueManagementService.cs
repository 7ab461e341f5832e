/*
 * Fills the encryption queue with one batch of zone files per call and reports whether work
 * remains. EnqueueItemsAsync keeps its paging state (date window, last item id, current subdomain)
 * in EncryptionServiceSettings.txt under the registry storage location. Each call first reports
 * the previous batch from CurrentBatchStatus.txt, then fetches the next batch through the API
 * helper and inserts one queue item per file, with retries. An empty batch either advances to the
 * next subdomain in multi-tenant mode or ends in Completed. The StorageLocation, IsMultiTenant and
 * Status fields are set in EnqueueItemsAsync and read by the private helpers it calls.
 */
namespace EncryptionService.Services
{
    using MeldaRix.Libraries.StorageCenter;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using global::EncryptionService.Constants.Enums;
    using global::EncryptionService.Helpers;
    using global::EncryptionService.Models;
    using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

    public class FileEncryptionQueueManagementService : IFileEncryptionQueueManagementService
    {
        public readonly IApiHelper _apiHelper;
        private readonly IQueueManager _queueManager;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IUtils _utils;
        /// <summary>
        /// Assigned at the start of each EnqueueItemsAsync call; SetNextSubdomain and
        /// UpdateCurrentBatchStatusAsync read it and rely on that assignment.
        /// </summary>
        private string StorageLocation;
        private bool IsMultiTenant;
        /// <summary>
        /// Updated only when a run reaches the end of the try block. After an exception, the
        /// previous call's value stays in place and is returned.
        /// </summary>
        private EncryptionStatus Status;

        public FileEncryptionQueueManagementService(IApiHelper apiHelper, IQueueManager queueManager, IOnPremiseWrapper onPremiseWrapper, IUtils utils)
        {
            this._apiHelper = apiHelper;
            this._queueManager = queueManager;
            this._onPremiseWrapper = onPremiseWrapper;
            this._utils = utils;
        }

        public async Task<EncryptionStatus> EnqueueItemsAsync()
        {
            string zoneId = this._onPremiseWrapper.GetZoneID();
            int fileBatchSize = Configurations.FileBatchSize;
            this.StorageLocation = this._onPremiseWrapper.GetRegistryValue("StorageLocation", null);
            // A missing registry value makes Path.Combine throw here, before the try block, so
            // that exception reaches the caller.
            if (!System.IO.File.Exists(Path.Combine(this.StorageLocation, "EncryptionServiceSettings.txt")))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, "Encryption Setting file not present. Can't start encryption.");
                throw new InvalidOperationException("Encryption Setting file not present. Can't start encryption.");
            }

            var creationMinDateInString = this._onPremiseWrapper.ReadKeyFromFile("creationMinDate", this.StorageLocation, "EncryptionServiceSettings.txt", false);
            if (!DateTime.TryParse(creationMinDateInString, out DateTime creationMinDate))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, "Not able to fetch Creation Min Date from disk. Raising exception.");
                throw new InvalidOperationException("Not able to fetch Creation Min Date from disk.");
            }

            string creationMaxDateInString = this._onPremiseWrapper.ReadKeyFromFile("creationMaxDate", this.StorageLocation, "EncryptionServiceSettings.txt", false);
            // When no max date is stored, the current Eastern time is used and saved. Later runs
            // then keep that same upper bound.
            if (!DateTime.TryParse(creationMaxDateInString, out DateTime creationMaxDate))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, "Not able to fetch Creation Max Date from disk. Raising exception.");
                DateTime CurrentDateTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Eastern Standard Time");
                creationMaxDate = CurrentDateTime;
                this._utils.SetConfigValues("creationMaxDate", CurrentDateTime.ToString(), this.StorageLocation, "EncryptionServiceSettings.txt", 3);
            }

            // The paging cursor: the id of the last item fetched, or empty when paging starts from
            // the beginning of the window or of a new subdomain.
            string minItemId = this._onPremiseWrapper.ReadKeyFromFile("minItemId", this.StorageLocation, "EncryptionServiceSettings.txt", false);
            string eventDetails = "Event Details: zoneId: " + zoneId + "; creationMinDateInString: " + creationMinDateInString + "; creationMaxDateInString: " + creationMaxDateInString + "; minItemId:" + minItemId + ";";
            string subdomain = string.Empty;
            try
            {
                // The previous batch's outcome is reported before the file is emptied on the next
                // line. If the report throws, control jumps to the catch block and the lines stay
                // for the next run.
                if (System.IO.File.Exists(Path.Combine(this.StorageLocation, "CurrentBatchStatus.txt")))
                {
                    await UpdateCurrentBatchStatusAsync(zoneId, minItemId).ConfigureAwait(false);
                }

                System.IO.File.WriteAllText(Path.Combine(this.StorageLocation, "CurrentBatchStatus.txt"), string.Empty);

                var listOfFiles = new List<ZoneFileMetadata>();
                string minItemIdInMemory = minItemId;

                // Multi-tenant mode is on only when bool.TryParse reads the registry value as
                // true; a missing or unparseable value means single-tenant.
                this.IsMultiTenant = bool.TryParse(_onPremiseWrapper.GetRegistryValue("IsMultiTenant", null), out bool isMultiTenant) && isMultiTenant;
                if (this.IsMultiTenant)
                {
                    subdomain = await GetSubdomainAsync(StorageLocation);
                    eventDetails += " subdomain:" + subdomain;
                }

                var response = await _apiHelper.GetFilesMetaDataAsync(zoneId, creationMinDate, creationMaxDate, fileBatchSize, minItemIdInMemory, subdomain).ConfigureAwait(false);
                var zoneFiles = response.ZoneFiles;
                // The next run resumes after the last returned item: if a batch ends with id
                // "i500", minItemId becomes "i500".
                if (zoneFiles != null && zoneFiles.Count > 0)
                {
                    listOfFiles.AddRange(zoneFiles);
                    minItemIdInMemory = zoneFiles[zoneFiles.Count - 1].ItemId;
                }
                else if (zoneFiles == null)
                {
                    // A null list is an error. An empty list falls through so that
                    // SetEncryptionStatus can finish or switch subdomain.
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, "File metadata list is null");
                    return EncryptionStatus.Error;
                }

                // This check comes after the fetch but before the cursor is saved. A paused run
                // therefore leaves minItemId unchanged, and the same batch is fetched again on
                // resume.
                if (response.IsBackgroundEncryptionEnabled)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.DebugMessage, "Encryption is resumed; " + eventDetails);
                }
                else
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.DebugMessage, "Encryption is paused; " + eventDetails);
                    return EncryptionStatus.Paused;
                }

                // Saved before any insertion. Items whose insert fails are only logged, and the
                // cursor still moves past them.
                this._utils.SetConfigValues("minItemId", minItemIdInMemory, this.StorageLocation, "EncryptionServiceSettings.txt", 3);
                // One UTC tick timestamp is shared by every item of this batch.
                string timeStamp = DateTime.Now.ToUniversalTime().Ticks.ToString();

                LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, string.Format("Fetched {0} Item/Items to populate Queue", listOfFiles.Count));
                foreach (var item in listOfFiles)
                {
                    var sfQItem = new SFQItem(
                        item.ItemId,
                        "encryption",
                        timeStamp,
                        "None",
                        "None",
                        string.Empty,
                        string.Empty,
                        "0",
                        string.Empty,
                        "None",
                        "1"
                    );
                    PopulateItemBlob(sfQItem, item, subdomain);

                    // A false result after all retries is logged, and the loop moves on to the
                    // next file.
                    if (!await InsertQueueItemAsync(sfQItem, Configurations.EnqueueItemMaximumRetryCount))
                    {
                        string errorMessage = "Unable to enqueue item; " + eventDetails + ", AccountId: " + item.AccountId + ", FilePath: " + item.FilePath + ", ItemId: " + item.ItemId + ", PrimaryStorageBasePath: " + item.PrimaryStorageBasePath;
                        LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, errorMessage);
                    }
                }

                this.Status = this.SetEncryptionStatus(listOfFiles);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, string.Format("Exception: {0} {1}", ex, eventDetails));
                // After any failure the call waits the configured timer interval and then returns
                // the Status field unchanged.
                await Task.Delay(Configurations.EncryptionTimerValue);
            }
            LogManager.WriteLog1(LogLevel.Error, LogMessageType.DebugMessage, "Exiting EnqueueItemsAsync");

            return this.Status;
        }

        /// <summary>
        /// FileEncryptionService reads these same blob keys back; renaming one on either side
        /// breaks the processing of queued items.
        /// </summary>
        private void PopulateItemBlob(SFQItem sfQItem, ZoneFileMetadata item, string subdomain)
        {
            sfQItem.AddToItemBlob("accountId", item.AccountId);
            sfQItem.AddToItemBlob("filePath", item.FilePath);
            sfQItem.AddToItemBlob("itemId", item.ItemId);
            sfQItem.AddToItemBlob("primaryStoragePath", item.PrimaryStorageBasePath);
            sfQItem.AddToItemBlob("subdomain", subdomain);

            LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, string.Format("Populated Item blob: {0}", string.Join("|", sfQItem.ItemBlob)));
        }

        /// <summary>
        /// Uses the subdomain saved in settings if there is one. Otherwise it fetches the zone's
        /// subdomain list, sorts it, saves it to Subdomains.txt for SetNextSubdomain and starts
        /// with the first entry. An empty list makes subdomains[0] throw.
        /// </summary>
        private async Task<string> GetSubdomainAsync(string storageLocation)
        {
            string subdomainValue = this._onPremiseWrapper.ReadKeyFromFile(
                "Subdomain", storageLocation, "EncryptionServiceSettings.txt", false);
            if (string.IsNullOrEmpty(subdomainValue))
            {
                List<string> subdomains = await this._apiHelper.GetSubdomainsForMultiTenantAsync(this._onPremiseWrapper.GetZoneID());
                subdomains.Sort();
                System.IO.File.WriteAllLines(Path.Combine(storageLocation, "Subdomains.txt"), subdomains);
                this._utils.SetConfigValues("Subdomain", subdomains[0], storageLocation, "EncryptionServiceSettings.txt", 3);
                subdomainValue = subdomains[0];
            }

            return subdomainValue;
        }

        /// <summary>
        /// Moves to the next subdomain in sorted order and clears minItemId so paging restarts
        /// there. With [a, b, c] and current b, it selects c and returns true; with current c,
        /// nothing changes and it returns false. A current value not in the list gives index -1,
        /// which selects the first entry.
        /// </summary>
        private bool SetNextSubdomain()
        {
            List<string> subdomains = System.IO.File.ReadAllLines(Path.Combine(this.StorageLocation, "Subdomains.txt")).ToList();
            subdomains.Sort();
            string subdomain = this._onPremiseWrapper.ReadKeyFromFile(
                "Subdomain", this.StorageLocation, "EncryptionServiceSettings.txt", false);
            int currentSubdomainIndex = subdomains.IndexOf(subdomain);
            if (currentSubdomainIndex < subdomains.Count - 1)
            {
                string nextSubdomain = subdomains[currentSubdomainIndex + 1];
                this._utils.SetConfigValues("Subdomain", nextSubdomain, this.StorageLocation, "EncryptionServiceSettings.txt", 3);
                this._utils.SetConfigValues("minItemId", "", this.StorageLocation, "EncryptionServiceSettings.txt", 3);
                return true;
            }

            return false;
        }

        private EncryptionStatus SetEncryptionStatus(List<ZoneFileMetadata> list)
        {
            if (list.Count > 0)
            {
                return EncryptionStatus.InProgress;
            }

            if (this.IsMultiTenant && SetNextSubdomain())
            {
                return EncryptionStatus.InProgress;
            }

            return EncryptionStatus.Completed;
        }

        /// <summary>
        /// Makes at most retryCount attempts, with a 2-second pause after each one, including a
        /// successful one. A retryCount of 3 means up to three attempts; 0 or less returns false
        /// without trying.
        /// </summary>
        private async Task<bool> InsertQueueItemAsync(SFQItem item, int retryCount)
        {
            bool wasSuccessful = false;

            while (!wasSuccessful)
            {
                if (retryCount <= 0)
                {
                    break;
                }

                wasSuccessful = this._queueManager.InsertQueueItem(item);
                retryCount--;
                await Task.Delay(2000);
            }

            return wasSuccessful;
        }

        private async Task UpdateCurrentBatchStatusAsync(string zoneId, string minItemId)
        {
            if (minItemId == null)
            {
                minItemId = "0";
            }

            var lines = System.IO.File.ReadAllLines(Path.Combine(this.StorageLocation, "CurrentBatchStatus.txt")).ToList();

            long successCount = 0;
            long failureCount = 0;

            // Each line is read as key=value. The value "1" counts as success and anything else as
            // failure; a line without '=' makes the index throw.
            foreach (string line in lines)
            {
                if (line.Split('=')[1] == "1")
                {
                    successCount++;
                }
                else
                {
                    failureCount++;
                }
            }

            // The API is called only when the file had at least one line.
            if (successCount > 0 || failureCount > 0)
            {
                await this._apiHelper.UpdateEncryptedFilesStatusAsync(zoneId, successCount, failureCount, minItemId).ConfigureAwait(false);
            }
        }
    }
}

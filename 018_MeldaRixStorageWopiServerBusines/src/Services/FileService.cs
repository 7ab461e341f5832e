using Newtonsoft.Json;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using ItemInfo = MeldaRix.Storage.Wopi.Models.OfficeModels.ItemInfo;
using System.IO;
using MeldaRix.Api.Client;
using System.Linq;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations.DBHelper;
using MeldaRix.Libraries.Common;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Services
{
    /// <summary>
    /// Works with files
    /// </summary>
    public partial class FileService
    {
        /// <summary>
        /// Instance of required helper.
        /// </summary>
        private Utils utils;

        /// <summary>
        /// Instance of required helper.
        /// </summary>
        private IDBHelper dbHelper;

        /// <summary>
        /// Instance of required helper.
        /// </summary>
        public IApiHelper apiHelper;

        private readonly IConfig _config;

        private static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FileService));

        /// <summary>
        /// construct file service
        /// </summary>
        public FileService(IConfig config, Utils _utils = null, IDBHelper _dbHelper = null, IApiHelper _apiHelper = null)
        {
            _config = config;
            // Helpers that are not passed in are built from config, so tests can inject
            // replacements for any of them.
            utils = _utils ?? new Utils(_config);
            dbHelper = _dbHelper ?? DBHelperFactory.GetInstance().GetDBHelper(_config);
            apiHelper = _apiHelper ?? new ApiHelper(_config);
        }

        /// <summary>
        /// Locks file
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <param name="lockInfo">Object containing SfLockId and ownerId.</param>
        /// <param name="baseFileInfo">Object containing user session information.</param>
        /// <param name="firstRequestTime">Time at which first LockFile request was received.</param>
        /// <returns>200 if operation succeeded else 400/409 in case of exception or conflict.</returns>
        public async Task<WopiResponse> LockFile(string streamId,
                                                WopiLockInfo lockInfo, BaseFileInfo baseFileInfo,
                                                DateTime firstRequestTime, DateTime currentTime,
                                                string meldaRixUrl, string logId)
        {
            // BadRequest is only a default; every path below sets its own status.
            var response = new WopiResponse { ExistingLockId = string.Empty, StatusCode = HttpStatusCode.BadRequest };
            // Check if the item id already present in DB.
            var values = dbHelper.GetItemFromDB(streamId);
            if (values != null)
            {
                response.ExistingLockId = values["OfficeLockId"];
                await PerformOperationsForFileAlreadyLockedInDynamoDbAsync(streamId, response, values,
                    baseFileInfo, lockInfo, meldaRixUrl, firstRequestTime, currentTime, logId);
                return response;
            }
            else // Item no present in DynamoDb
            {
                // If none of the Stream Id based IDs got matched, it's time to place lock on file.
                string zoneId;

                // Check if file is already Locked in SF.
                if (baseFileInfo.SupportsCICO)
                {
                    FileLock fileLockInSF = null;
                    // Get user ID either from live link share or from signed request token.
                    string userId = baseFileInfo.UserId;
                    // Get Zone ID either from live link share or from signed request token(Most of the time line it will be from live link share).
                    zoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);
                    // There can be lockId mismatch because we skipped unlock operation in PLII action.
                    // Get Lock info from MeldaRix.
                    fileLockInSF = await GetFileLockFromMeldaRixAsync(streamId, userId, meldaRixUrl, zoneId);

                    // If already locked in SF, lock the item with same lock ID and store the data in DynamoDb as well.
                    if (fileLockInSF != null)
                    {
                        // The storage lock id is copied into lockInfo before anything is written.
                        // This way the database entry created later refers to the lock that
                        // already exists.
                        lockInfo.SfLockId = fileLockInSF.LockId;
                        response.StatusCode = await PerformOperationsForFileAlreadyLockedInMeldaRixAsync(streamId, baseFileInfo, lockInfo,
                                                                              fileLockInSF, meldaRixUrl,
                                                                              firstRequestTime, currentTime,
                                                                              fileLockInSF.LockType.Enum.Value);
                        return response;
                    }
                }

                // Just lock the item in SF and store the data in DynamoDB as well.
                response = await PerformNewFileLockOperation(streamId, baseFileInfo, meldaRixUrl, lockInfo,
                    firstRequestTime, currentTime, logId);

                return response;
            }
        }

        /// <summary>
        /// Unlocks file
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <returns>200 if operation succeeded else 400/409 in case of exception or no lock found.</returns>
        public async Task<(WopiResponse, string)> UnlockFile(string streamId, BaseFileInfo baseFileInfo, WopiLockInfo lockInfo, DateTime currentTime, string meldaRixUrl, string logId)
        {
            string latestFileId = string.Empty;
            string latestFileHash = string.Empty;
            var response = new WopiResponse();
            response.ExistingLockId = string.Empty;
            response.StatusCode = HttpStatusCode.BadRequest;
            //Check if the item id already present in DB.
            var values = dbHelper.GetItemFromDB(streamId);
            if (values != null)
            {
                response.ExistingLockId = values["OfficeLockId"];
                // We need to make sure that we unlock the file only if the requested lock ID is same
                // as the one for which the file had been locked. There mightbe a mismatch because we
                // skipped the sequnce of actions if last lock request was a PUT_RELATIVE one.
                if (lockInfo.OfficeLockId != response.ExistingLockId)
                {
                    Dictionary<string, string> updateInfo = new Dictionary<string, string>();
                    updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                    await UpdateDataInDynamoDB(streamId, updateInfo);
                    Log.Info($"There was a lock mismatch in UnlockFile for StreamId: {streamId}, existingLockId: {response.ExistingLockId}, " +
                        $"newLockId: {lockInfo.OfficeLockId}, logId: {logId}");
                    response.StatusCode = HttpStatusCode.Conflict;
                    return (response, null);
                }
                else
                {
                    //Update the missing parameters in the lockInfo object.
                    lockInfo.SfLockId = values["SfLockId"];
                    lockInfo.OwnerId = values["OwnerId"];
                    bool supportsCICO = Convert.ToBoolean(values["SupportsCICO"]);
                    BootStrapOperationsResult result = null;
                    //If the extension is a supported extension, unlock the item
                    //If SupportsCICO is false, then the item is never really locked to be unlocked.
                    if (supportsCICO)
                    {
                        //Delay for few seconds just to make sure that other requests on the file 
                        //temporarily after completion of this current request are not blocked by storage.
                        try
                        {
                            Log.Debug($"Unlock called for streamId: {streamId}. Awaiting for {_config.UnlockDelayInSeconds} seconds. logId: {logId}");
                            // The delay applies to every unlock of a file with check-in/check-out
                            // support and adds UnlockDelayInSeconds to the request time. A value
                            // of 0 skips the wait.
                            await Task.Delay(TimeSpan.FromSeconds(_config.UnlockDelayInSeconds));

                            result = await apiHelper.UnlockFileAsync(streamId, lockInfo.SfLockId,
                                                                                lockInfo.OwnerId, meldaRixUrl,
                                                                                values["ZoneId"],
                                                                                baseFileInfo.FileId,
                                                                                utils.GetShareIdFromBaseFileInfoIfExists(baseFileInfo),
                                                                                logId);
                            latestFileId = result.SFLatestFileId;
                            latestFileHash = result.SFLatestFileHash;
                        }
                        catch (ODataException oDataException)
                        {
                            // Lock-not-found is recognised only by these two message texts. Any
                            // other wording is treated as an unexpected error and rethrown.
                            if (oDataException.Message.Contains("FileLock not found") || oDataException.Message.Contains("FileLock: The item could not be found"))
                            {
                                // This case does not return. Execution continues to
                                // RemoveItemFromDB below, so the database entry is dropped even
                                // though storage had no lock.
                                response.StatusCode = HttpStatusCode.NotFound;
                                Log.Info($"File not locked in MeldaRix. Locked item must be moved or deleted. StreamId: {streamId}, logId: {logId}");
                            }
                            else
                            {
                                response.StatusCode = HttpStatusCode.InternalServerError;
                                Log.Error($"UnlockFile(). StreamId: {streamId}, \nUncaught exception: {oDataException.ToString()}, logId: {logId}");
                                // When this rethrows, the database entry is left in place.
                                throw;
                            }
                        }
                    }
                    else
                    {
                        //Get user ID either from live link share or from signed request token.
                        bool isShareRequest = utils.IsShareRequest(baseFileInfo.UserName).GetValueOrDefault(false);
                        bool isShareViewRequest = utils.IsShareViewRequest(isShareRequest, baseFileInfo.WopiAction);
                        string userInSessionId = isShareRequest ? baseFileInfo.UserId : string.Empty;

                        result = await apiHelper.GetFileHashAsync(streamId, 
                                                                            meldaRixUrl, 
                                                                            values["ZoneId"],
                                                                            baseFileInfo.UserId,
                                                                            userInSessionId,
                                                                            baseFileInfo.FileId,
                                                                            logId,
                                                                            isShareRequest,
                                                                            isShareViewRequest);

                        latestFileId = result.SFLatestFileId;
                        latestFileHash = result.SFLatestFileHash;
                    }

                    // The entry is removed only after the storage unlock or hash lookup has
                    // returned. A failure in those calls therefore leaves the lock recorded.
                    dbHelper.RemoveItemFromDB(streamId);
                    // The version is the hash when there is one and the file id otherwise. For
                    // example, hash "" and id "f7" give "f7"; hash "h1" gives "h1".
                    string itemVersion = string.IsNullOrWhiteSpace(latestFileHash) ? latestFileId : latestFileHash;
                    Log.Debug($"UnlockFile executed successfully. StreamId: {streamId}, sfLockId: {lockInfo.SfLockId}, officeLockId: {lockInfo.OfficeLockId}, folderId: {values["FolderId"]}, " +
                                            $"sfSubDomain: {values["SfSubDomain"]}, latestFileId: {latestFileId}, latestFileHash: {latestFileHash}, logId: {logId}");
                    response.StatusCode = HttpStatusCode.OK;
                    return (response, itemVersion);
                }
            }
            else
            {
                //We just received an unlock request on a file which is not locked.
                Log.Debug($"Unlock called on a file which is not locked. StreamId: {streamId}, logId: {logId}");
                response.StatusCode = HttpStatusCode.Conflict;
                return (response, null);
            }
        }

        /// <summary>
        /// Unlocks and then again relocks the file.
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <param name="lockInfo">Object containing SfLockId and ownerId.</param>
        /// <param name="officeLockIdNew">new officeLockId coming in the request header.</param>
        /// <returns>200 if operation succeeded else 400/409 in case of exception or no lock found.</returns>
        public async Task<WopiResponse> UnlockAndRelockFile(string streamId,
         WopiLockInfo lockInfo, string officeLockIdNew, DateTime currentTime,
         string meldaRixUrl, string meldaRixCorrelationId)
        {
            var response = new WopiResponse();
            response.ExistingLockId = string.Empty;
            response.StatusCode = HttpStatusCode.BadRequest;

            //Check if the item id already present in DB.
            var values = dbHelper.GetItemFromDB(streamId);
            if (values != null)
            {
                response.ExistingLockId = values["OfficeLockId"];

                // We need to make sure that we unlock the file only if the requested lock ID is same
                // as the one for which the file had been locked. There might be a mismatch because we
                // skipped the sequnce of actions if last lock request was a PUT_RELATIVE one.
                if (lockInfo.OfficeLockId != response.ExistingLockId)
                {
                    Log.Info($"There was a lock mismatch in UnlockAndRelockFile for streamId: {streamId}, existingLockId: {response.ExistingLockId}, newLockId: {lockInfo.OfficeLockId}");
                    response.StatusCode = HttpStatusCode.Conflict;
                    return response;
                }
                else
                {
                    //Update the missing parameters in the lockInfo object.
                    lockInfo.SfLockId = values["SfLockId"];
                    lockInfo.OwnerId = values["OwnerId"];

                    bool supportsCICO = Convert.ToBoolean(values["SupportsCICO"]);
                    //If the extension is a supported extension, unlock the item
                    //If SupportsCICO is false, then the item is never really locked to be unlocked.
                    if (supportsCICO)
                    {
                        try
                        {
                            // In this method the storage lock is only refreshed, not released and
                            // retaken. The storage lock id and type stay the same; only the Office
                            // lock id changes.
                            await apiHelper.UpdateFileLockAsync(streamId, lockInfo.SfLockId,
                                                                                lockInfo.OwnerId,
                                                                                meldaRixUrl,
                                                                                values["ZoneId"],
                                                                                (LockType)Enum.Parse(typeof(LockType), values["SfLockType"]));
                        }
                        catch (ODataException oDataException)
                        {
                            if (oDataException.Message.Contains("FileLock not found") || oDataException.Message.Contains("FileLock: The item could not be found"))
                            {
                                // A missing storage lock is logged and ignored. The Office lock id
                                // is still swapped below.
                                Log.Info($"File not locked in MeldaRix. Locked item must be moved or deleted. StreamId: {streamId}");
                            }
                            else
                            {
                                Log.Error($"UnlockAndRelockFile(). StreamId: {streamId}, \nUncaught exception: {oDataException.ToString()}");
                                throw;
                            }
                        }
                    }

                    // Both the in-memory lockInfo and the stored entry move to the new Office lock
                    // id. Later requests must then present officeLockIdNew.
                    lockInfo.OfficeLockId = officeLockIdNew;
                    Dictionary<string, string> updateInfo = new Dictionary<string, string>();
                    updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                    updateInfo.Add("OfficeLockId", officeLockIdNew);
                    await UpdateDataInDynamoDB(streamId, updateInfo);
                    response.StatusCode = HttpStatusCode.OK;
                    return response;
                }
            }
            else
            {
                Log.Info($"Existing lock not found in UnlockAndRelockFile for streamId: {streamId}");
                response.StatusCode = HttpStatusCode.Conflict;
                return response;
            }
        }

        /// <summary>
        /// Refreshes lock on file.
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <param name="lockInfo">Object containing SfLockId and ownerId.</param>
        /// <returns>200 if operation succeeded else 400/409 in case of exception or no lock found.</returns>
        public async Task<WopiResponse> RefreshLockOnFileAsync(string streamId, WopiLockInfo lockInfo, DateTime currentTime, string meldaRixUrl)
        {
            var response = new WopiResponse();
            response.ExistingLockId = string.Empty;
            response.StatusCode = HttpStatusCode.BadRequest;

            //Check if the item id already present in DB.
            var values = dbHelper.GetItemFromDB(streamId);
            if (values != null)
            {
                response.ExistingLockId = values["OfficeLockId"];

                // We need to make sure that we unlock the file only if the requested lock ID is same
                // as the one for which the file had been locked. There might be a mismatch because we
                // skipped the sequnce of actions if last lock request was a PUT_RELATIVE one.
                if (lockInfo.OfficeLockId != response.ExistingLockId)
                {
                    Log.Info($"There was a lock mismatch in RefreshLockOnFile for streamId: {streamId}, existingLockId: {response.ExistingLockId}, newLockId: {lockInfo.OfficeLockId}");
                    response.StatusCode = HttpStatusCode.Conflict;
                    return response;
                }
                else
                {
                    //Update the missing parameters in the lockInfo object.
                    lockInfo.SfLockId = values["SfLockId"];
                    lockInfo.OwnerId = values["OwnerId"];

                    bool supportsCICO = Convert.ToBoolean(values["SupportsCICO"]);
                    //If the extension is a supported extension, refresh lock the item
                    //If SupportsCICO is false, then the item is not really locked to be refreshed.
                    if (supportsCICO)
                    {
                        try
                        {
                            await apiHelper.UpdateFileLockAsync(streamId, lockInfo.SfLockId,
                                                                                lockInfo.OwnerId,
                                                                                meldaRixUrl,
                                                                                values["ZoneId"],
                                                                                (LockType)Enum.Parse(typeof(LockType), values["SfLockType"]));
                        }
                        catch (ODataException oDataException)
                        {
                            if (oDataException.Message.Contains("FileLock not found") || oDataException.Message.Contains("FileLock: The item could not be found"))
                            {
                                // This case falls through to the LastAccessTime refresh below
                                // instead of returning here.
                                response.StatusCode = HttpStatusCode.NotFound;
                                Log.Info($"File not locked in MeldaRix. Locked item must be moved or deleted. StreamId: {streamId}");
                            }
                            else
                            {
                                response.StatusCode = HttpStatusCode.InternalServerError;
                                Log.Error($"RefreshLockOnFile(). StreamId: {streamId}, \nUncaught exception: {oDataException.ToString()}");
                                throw;
                            }
                        }
                    }

                    Log.Debug($"RefreshLockOnFile executed successfully. StreamId: {streamId}, sfLockId: {lockInfo.SfLockId}, officeLockId: {lockInfo.OfficeLockId}");
                    Dictionary<string, string> updateInfo = new Dictionary<string, string>();
                    updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                    await UpdateDataInDynamoDB(streamId, updateInfo);
                    response.StatusCode = HttpStatusCode.OK;
                    return response;
                }
            }
            else
            {
                Log.Info($"Existing lock not found in RefreshLockOnFile for streamId: {streamId}");
                response.StatusCode = HttpStatusCode.Conflict;
                return response;
            }
        }

        /// <summary>
        /// Writes content for existing file.
        /// </summary>
        /// <param name="inputStream">Content stream.</param>
        /// <param name="baseFileInfo">Basefileinfo.</param>
        /// <param name="correlationId">an id carried across all handlers and request's lifetime for a given request. helps in tracing all activities happened for a given request.</param>
        /// <returns>200 if operation succeeded else 400/409 in case of exception or no lock found.</returns>
        public async Task<(bool success, bool isTargetRenameConflictFile, string existinglockId, string errorMsg, string hash)> WriteContentsForExistingFile(Stream inputStream,
                                                                            string streamId,
                                                                            BaseFileInfo baseFileInfo,
                                                                            string officeLockId,
                                                                            DateTime currentTime,
                                                                            string correlationId)
        {
            Log.Debug($"WriteContentsForExistingFile called for streamId: {streamId}, OfficeLockId: {officeLockId}, correlationId: {correlationId}");

            //Check if the item id already present in DB.
            var values = dbHelper.GetItemFromDB(streamId);
            if (values != null)
            {
                // Writes are accepted only under the exact Office lock id stored for the stream. A
                // different id, including an empty one, returns the stored id so the caller can
                // report it.
                if (officeLockId != values["OfficeLockId"])
                {
                    Log.Info($"There was a lock mismatch in WriteContentsForExistingFile() for streamId: {streamId}, existingLockId: {values["OfficeLockId"]}, " +
                        $"newLockId: {officeLockId}, correlationId: {correlationId}");
                    Log.Debug($"Existing LockId {values["OfficeLockId"]} sent in response. CorrelationId: {correlationId}");
                    return (false, false, values["OfficeLockId"], "There is a LockMismatch. This item is locked with a different LockId.", null);//Status Code: Conflict
                }

                try
                {
                    // Trailing slashes and backslashes are trimmed so the URL has no trailing
                    // separator.
                    string meldaRixUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');
                    string completeZoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);

                    bool overwrite = false;

                    string strOverwrite;
                    if (values.TryGetValue("Overwrite", out strOverwrite))
                    {
                        // A stored value that cannot be parsed leaves overwrite false.
                        bool.TryParse(strOverwrite, out overwrite);
                    }

                    // The upload uses the stored Title as both the file name and the title, not
                    // the name in baseFileInfo.
                    string sFilename = values["Title"];
                    MeldaRix.Api.Client.Transfers.UploadResponse response =
                               await apiHelper.UploadUsingClientSDKAsync(sFilename,
                                                                                    sFilename,
                                                                                    inputStream,
                                                                                    baseFileInfo.FolderId,
                                                                                    utils.GetUserIdFromBaseFileInfo(baseFileInfo),
                                                                                    utils.GetShareIdFromBaseFileInfoIfExists(baseFileInfo),
                                                                                    meldaRixUrl,
                                                                                    completeZoneId,
                                                                                    overwrite);

                    Log.Info($"File successfully uploaded to MeldaRix. NewFileId: {response[0].Id}, NewFileHash: {response[0].Hash}, " +
                        $"StreamId: {streamId}, ZoneId: {completeZoneId}");

                    string itemVersion = string.IsNullOrWhiteSpace(response[0].Hash) ? response[0].Id : response[0].Hash;

                    Dictionary<string, string> updateInfo = new Dictionary<string, string>();
                    updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                    // After the first successful save, Overwrite is set to true;
                    // CreateAnEntryInDynamoDBAsync starts it at false. So only the first upload
                    // for a lock runs with overwrite off.
                    updateInfo.Add("Overwrite", true.ToString());
                    await dbHelper.UpdateItemInDBAsync(streamId, updateInfo);
                    // Tuple meaning: success, server error, existing lock id, message, item
                    // version.
                    return (true, false, null, null, itemVersion);
                }
                catch (Exception e)
                {
                    Log.Error($"Exception thrown in WriteContentsForExistingFile for streamId: {streamId}, \nException: {e.ToString()}, \tcorrelationId: {correlationId}");
                    // Every exception, the upload's included, becomes the server-error flag.
                    // Nothing is rethrown.
                    return (false, true, null, null, null); //Status Code: InternalServerError
                }
            }
            else //We received WriteContents on a file which is not locked. 
            {
                Log.Info($"WriteContentsForExistingFile called for existing file. Item not locked in WriteContentsForExistingFile(). Sending back 409 CONFLICT with empty " +
                    $"string as LockId. StreamId: {streamId}, correlationId: {correlationId}");
                // An empty lock id together with this message means the file is not locked at all.
                return (false, false, string.Empty, "There is a LockMismatch. This item is not locked.", null);
            }
        }
        /// <summary>
        /// Writes content for new file.
        /// </summary>
        /// <param name="inputStream">Content stream.</param>
        /// <param name="baseFileInfo">Basefileinfo.</param>
        /// <param name="correlationId">an id carried across all handlers and request's lifetime for a given request. helps in tracing all activities happened for a given request.</param>
        /// <returns>200 if operation succeeded else 400/409 in case of exception or no lock found.</returns>
        public async Task<(bool success, string existingLockId, string exceptionMessage, string hash)> WriteContentsForNewFile(Stream inputStream,
                                                                            string streamId,
                                                                            BaseFileInfo baseFileInfo,
                                                                            string officeLockId,
                                                                            string correlationId)
        {
            Log.Debug($"WriteContentsForNewFile called for streamId: {streamId}, correlationId: {correlationId}");
            string fileTitle = baseFileInfo.Title;

            //Check if the item id already present in DB.
            var values = dbHelper.GetItemFromDB(streamId);
            // No entry is fine for a new file. When there is an entry, the lock must match, and
            // the stored Title then replaces baseFileInfo.Title.
            if (values != null)
            {
                // There are lock mismatches which need to be accommodated.
                if (officeLockId != values["OfficeLockId"])
                {
                    Log.Warn($"There was a lock mismatch in WriteContentsForNewFile() for streamId: {streamId}, existingLockId: {values["OfficeLockId"]}, " +
                        $"newLockId: {officeLockId}, correlationId: {correlationId}");
                    Log.Debug($"Existing LockId {values["OfficeLockId"]} sent in response. CorrelationId: {correlationId} ");
                    return (false, values["OfficeLockId"], "There is a LockMismatch. This item is locked with a different LockId.", null); //Status Code: Conflict
                }

                fileTitle = values["Title"];
            }

            string meldaRixUrl = "https://" + baseFileInfo.MeldaRixSubDomain + "." + baseFileInfo.MeldaRixControlPlane.TrimEnd('\\', '/');
            string completeZoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);

            // Unlike WriteContentsForExistingFile, exceptions here are not caught and reach the
            // caller.
            var response = await apiHelper.UploadUsingClientSDKAsync(
                                                       baseFileInfo.FileName,
                                                       fileTitle,
                                                       inputStream,
                                                       baseFileInfo.FolderId,
                                                       utils.GetUserIdFromBaseFileInfo(baseFileInfo),
                                                       utils.GetShareIdFromBaseFileInfoIfExists(baseFileInfo),
                                                       meldaRixUrl,
                                                       completeZoneId,
                                                       true);
            Log.Info($"File successfully uploaded to MeldaRix. NewFileId: {response[0].Id}, NewFileHash: {response[0].Hash}, " +
                $"StreamId: {streamId}, ZoneId: {completeZoneId}");

            string itemVersion = string.IsNullOrWhiteSpace(response[0].Hash) ? response[0].Id : response[0].Hash;

            return (true, null, null, itemVersion);
        }

        private async Task UpdateDataInDynamoDB(string streamId, Dictionary<string, string> updateInfo)
        {
            Log.Debug($"Updating data in DB: StreamId {streamId}");
            await dbHelper.UpdateItemInDBAsync(streamId, updateInfo);
        }

        private bool IsStaleEntryInDynamoDB(string streamId, string lastAccessTimeFromDynamoDB, string ownerId, DateTime currentTime)
        {
            // LastAccessTime is stored as DateTime ticks. A value that is not numeric makes
            // Convert.ToInt64 throw.
            DateTime lastAccessTime = new DateTime(Convert.ToInt64(lastAccessTimeFromDynamoDB));
            DateTime expirationTime = lastAccessTime.AddMinutes(_config.LockExpiryTimeInMins);
            // Expiry is inclusive: an entry counts as stale at the exact expiry instant. For
            // example, with LockExpiryTimeInMins = 30 and a last access at 10:00, a request at
            // 10:30 sees the entry as stale.
            if (DateTime.Compare(expirationTime, currentTime) <= 0)
            {
                Log.Info($"Item lock EXPIRED in dynamoDB. \tStreamId: {streamId}, lasAccessTimeFromDB: {lastAccessTime}, expirationTime: {expirationTime}, " +
                    $"currentTime: {currentTime}, ownerId: {ownerId}");
                return true;
            }
            return false;
        }

        public async Task<FileLock> GetFileLockFromMeldaRixAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId)
        {
            FileLock fileLockInSF = null;

            try
            {
                fileLockInSF = await apiHelper.GetFileLockAsync(streamId, ownerId, meldaRixUrl, zoneId);
                // This line reads fileLockInSF.LockId and Owner.Id, so a null result from
                // GetFileLockAsync would throw here.
                Log.Debug($"FileLock found in MeldaRix. StreamId: {streamId}, LockId: {fileLockInSF.LockId}, OwnerId: {fileLockInSF.Owner.Id}, expirationTime: 3");
                return fileLockInSF;
            }
            catch (ODataException oDataException)
            {
                // Only these two message texts mean "not locked" and turn into null. Any other
                // ODataException reaches the caller.
                if (oDataException.Message.Contains("FileLock not found") || oDataException.Message.Contains("FileLock: The item could not be found"))
                {
                    Log.Debug($"File not locked in MeldaRix. StreamId: {streamId}");
                    return null;
                }
                else
                {
                    Log.Error($"GetFileLockFromMeldaRix(). StreamId: {streamId}, \nUncaught exception: {oDataException.ToString()}");
                    throw;
                }
            }
        }

        private async Task CreateAnEntryInDynamoDBAsync(string streamId, BaseFileInfo baseFileInfo, WopiLockInfo lockInfo,
                                                                            DateTime firstRequestTime, DateTime lastAccessTime, LockType lockType,
                                                                            string completeZoneId)
        {
            Dictionary<string, string> updateInfo = new Dictionary<string, string>();
            updateInfo.Add("StreamId", streamId);
            updateInfo.Add("OfficeLockId", lockInfo.OfficeLockId);
            updateInfo.Add("SfLockId", lockInfo.SfLockId);
            updateInfo.Add("OwnerId", lockInfo.OwnerId);
            updateInfo.Add("FileName", baseFileInfo.FileName);
            updateInfo.Add("FolderId", baseFileInfo.FolderId);
            updateInfo.Add("SfSubDomain", baseFileInfo.MeldaRixSubDomain);
            // SfLockType is saved as the enum name so that Enum.Parse can restore it when the lock
            // is refreshed.
            updateInfo.Add("SfLockType", lockType.ToString());
            updateInfo.Add("SupportsCICO", baseFileInfo.SupportsCICO.ToString());
            updateInfo.Add("FirstRequestTime", firstRequestTime.Ticks.ToString());
            updateInfo.Add("LastAccessTime", lastAccessTime.Ticks.ToString());
            updateInfo.Add("Title", baseFileInfo.Title);
            updateInfo.Add("ZoneId", completeZoneId); 
            // Overwrite starts false, so the first save under a new lock uploads with overwrite
            // off.
            updateInfo.Add("Overwrite", false.ToString());
            // Writes a fresh item keyed by streamId with every field that the unlock, refresh and
            // write paths later read by key.
            await dbHelper.PutItemToDBAsync(streamId, updateInfo);
        }

        private async Task PerformOperationsForFileAlreadyLockedInDynamoDbAsync(string streamId, WopiResponse response, Dictionary<string, string> values,
            BaseFileInfo baseFileInfo, WopiLockInfo lockInfo, string meldaRixUrl, DateTime firstRequestTime, DateTime currentTime, string logId)
        {
            string existingLock = response.ExistingLockId;

            // If entry in DynamoDB is expired due to time interval greater than LockExpiryTimeInMins, ignore it.
            if (IsStaleEntryInDynamoDB(streamId, values["LastAccessTime"], values["OwnerId"], currentTime))
            {
                // The stale entry must be removed first. PerformNewFileLockOperation only creates
                // an entry when GetItemFromDB returns nothing, so without this removal the new
                // lock would never be recorded.
                dbHelper.RemoveItemFromDB(streamId);
                // Proceed with new lock.
                WopiResponse newLockResponse = await PerformNewFileLockOperation(streamId, baseFileInfo, meldaRixUrl, lockInfo, firstRequestTime, currentTime, logId);
                response.StatusCode = newLockResponse.StatusCode;
                response.SFLatestFileId = newLockResponse.SFLatestFileId;
                response.SFLatestFileHash = newLockResponse.SFLatestFileHash;
            }
            // There can be lockId mismatch because we skipped unlock operation in PLII action.
            else if (lockInfo.OfficeLockId != existingLock)
            {
                if (baseFileInfo.SupportsCICO)
                {
                    // The owner and zone used for this lookup come from the database entry, not
                    // from the current request.
                    if (await GetFileLockFromMeldaRixAsync(streamId, values["OwnerId"], meldaRixUrl, values["ZoneId"]) != null)
                    { // If the lock ID is different from what was requested buyt it is already locked, send conflict
                        Log.Info($"PerformOperationsForFileAlreadyLockedInDynamoDb(). CONFLICT. Valid lock found in DynamoDB as well as MeldaRix. StreamId: {streamId}, " +
                            $"existingLockId: {existingLock}, newLockId: {lockInfo.OfficeLockId}, ownerId: {values["OwnerId"]}, logId: {logId}");
                        response.StatusCode = HttpStatusCode.Conflict;
                    }
                    else // If not locked in SF, it means that the lock had been revoked for some reason. 
                    {    // Perform normal operations.
                        Log.Debug($"PerformOperationsForFileAlreadyLockedInDynamoDb(). FileLock found in DynamoDB but not found in MeldaRix. StreamId: {streamId}, logId: {logId}");
                        dbHelper.RemoveItemFromDB(streamId);
                        WopiResponse newLockResponse = await PerformNewFileLockOperation(streamId, baseFileInfo, meldaRixUrl, lockInfo, firstRequestTime, currentTime, logId);
                        response.StatusCode = newLockResponse.StatusCode;
                        response.SFLatestFileId = newLockResponse.SFLatestFileId;
                        response.SFLatestFileHash = newLockResponse.SFLatestFileHash;
                    }
                }

                else // Lock Id is different from what was requested. Conflict.
                {
                    // CICO not supported. Don't check in Sf.
                    Log.Info($"PerformOperationsForFileAlreadyLockedInDynamoDb(). CONFLICT. Valid lock found in DynamoDB. (CICO not supported). StreamId: {streamId}, " +
                        $"existingLockId: {existingLock}, newLockId: {lockInfo.OfficeLockId}, ownerId: {values["OwnerId"]}, logId: {logId}");
                    response.StatusCode = HttpStatusCode.Conflict;
                }
            }
            // OwnerId can be different for different WOPI session but InProcID is same.
            // So just refresh the time in this case.
            else if (lockInfo.OwnerId.Equals(values["OwnerId"]))
            {
                //Update time of last access only for locked items.
                if (baseFileInfo.SupportsCICO)
                {
                    try
                    {
                        await apiHelper.UpdateFileLockAsync(streamId, values["SfLockId"],
                                                                            lockInfo.OwnerId,
                                                                            meldaRixUrl,
                                                                            values["ZoneId"],
                                                                            (LockType)Enum.Parse(typeof(LockType), values["SfLockType"]));
                    }
                    catch (ODataException oDataException)
                    {
                        if (oDataException.Message.Contains("FileLock not found") || oDataException.Message.Contains("FileLock: The item could not be found"))
                        {
                            Log.Info($"File not locked in MeldaRix. Locked item must be moved or deleted. StreamId: {streamId}, logId: {logId}");
                        }
                        else
                        {
                            Log.Error($"PerformOperationsForFileAlreadyLockedInDynamoDb() Refresh SF Lock timer failed. StreamId: {streamId}, " +
                                $"logId: {logId}, \nUncaught exception: {oDataException.ToString()}");
                            throw;
                        }
                    }
                }

                Dictionary<string, string> updateInfo = new Dictionary<string, string>();
                updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                await UpdateDataInDynamoDB(streamId, updateInfo);
                Log.Debug($"PerformOperationsForFileAlreadyLockedInDynamoDb(). Item already locked by same with same Id in LockFile. StreamId: {streamId}, " +
                    $"existingOfficeLockId: {lockInfo.OfficeLockId}, logId: {logId}");
                response.StatusCode = HttpStatusCode.OK;
            }
            else
            {
                Log.Info($"PerformOperationsForFileAlreadyLockedInDynamoDb(). CONFLICT. Item already locked with same Id but diffrent ownerId. StreamId: {streamId}, " +
                $"existingOfficeLockId: {lockInfo.OfficeLockId}, existingOwnerId: {values["OwnerId"]}, newOwnerId: {lockInfo.OwnerId}, logId: {logId}");
                response.StatusCode = HttpStatusCode.Conflict;
            }
        }

        private async Task<HttpStatusCode> PerformOperationsForFileAlreadyLockedInMeldaRixAsync(string streamId, BaseFileInfo baseFileInfo, WopiLockInfo lockInfo, 
                     FileLock fileLockInSF, string meldaRixUrl, DateTime firstRequestTime, DateTime currentTime, LockType lockType)
        {
            // Different users can share the link to some document with one or more users.
            // Thus, if shared content is being updated, we must prefer user info from plii payload.
            (bool, string, string) userInfoFromLinkShare = utils.ExtractUserInfo(baseFileInfo.UserInfo);
            // When the share payload carries user info (Item1 is true), its user id is used for
            // the owner comparison. Otherwise the token's user id is used.
            string userId = userInfoFromLinkShare.Item1 ? userInfoFromLinkShare.Item2 : baseFileInfo.UserId;

            // Only a Hard lock held by a different user blocks the request. A Shared lock, or a
            // Hard lock held by the same user, is adopted.
            if(fileLockInSF.LockType.Equals((SafeEnum<LockType>)LockType.Hard) && !fileLockInSF.Owner.Id.Equals(userId))
            {
                Log.Info($"Can't lock the item. Item already HARD locked by another user:- existingSfLockId: {fileLockInSF.LockId}, " +
                    $"existingOwnerId: {fileLockInSF.Owner.Id}, newOwnerId: {userId}");
                return HttpStatusCode.Conflict;
            }

            Log.Info($"Item not present in Dynamo but it was already locked in MeldaRix. StreamId: {streamId}, " +
                $"sfLockId: {fileLockInSF.LockId}, ownerId: {fileLockInSF.Owner.Id}, newOwnerId: {userId}");

            // The storage lock's owner is kept, not the requesting user. Later UpdateFileLockAsync
            // calls need the same owner id that holds the lock.
            lockInfo.OwnerId = fileLockInSF.Owner.Id; // Track owner ID else you can't refresh the lock.
            string completeZoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);
            // since the item would already locked with a certain ownerId, work with that same ownerId for further operations involving lock.
            // Just update the lock if it is already locked against the same ownerId.
            await apiHelper.UpdateFileLockAsync(streamId, fileLockInSF.LockId,
                                                                fileLockInSF.Owner.Id,
                                                                meldaRixUrl,
                                                                completeZoneId,
                                                                lockType);

            // Lock the item in local system. Get all params right by yourself and write to DynamoDB so that subsequent operations should work correctly with item.
            await CreateAnEntryInDynamoDBAsync(streamId, baseFileInfo, lockInfo, firstRequestTime, currentTime, lockType, completeZoneId);
            Log.Debug($"PerformOperationsForFileAlreadyLockedInMeldaRix executed successfully. StreamId: {streamId}");
            return HttpStatusCode.OK;
        }

        private async Task<WopiResponse> PerformNewFileLockOperation(string streamId, BaseFileInfo baseFileInfo, string meldaRixUrl,
                                                                            WopiLockInfo lockInfo, DateTime firstRequestTime, DateTime currentTime,
                                                                            string logId)
        {
            string latestFileId = string.Empty;
            string latestFileHash = string.Empty;

            // In co-authoring mode the storage lock is Shared; otherwise it is Hard. The chosen
            // type is also saved as SfLockType, and later refresh calls parse it back.
            LockType lockType = utils.ShouldWorkInCoAuthMode(baseFileInfo.CoauthEnabled) ? LockType.Shared : LockType.Hard;

            string completeZoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);

            BootStrapOperationsResult result;
            // If the extensions is a supported one, lock the item in MeldaRix.
            // Otherwise just get the file hash to be sent back in lockFile response.
            if (baseFileInfo.SupportsCICO)
            {
                result = await apiHelper.LockFileAsync(streamId, lockInfo,
                                                                   meldaRixUrl,
                                                                   completeZoneId,
                                                                   lockType,
                                                                   baseFileInfo.FileId,
                                                                   utils.GetShareIdFromBaseFileInfoIfExists(baseFileInfo),
                                                                   logId);
                latestFileId = result?.SFLatestFileId;
                latestFileHash = result?.SFLatestFileHash;
            }
            else
            {
                // This fixed text is what gets stored as SfLockId for files without
                // check-in/check-out. Later readers therefore see a non-empty SfLockId for such
                // files.
                lockInfo.SfLockId = "CICO not supported";
                //Get user ID either from live link share or from signed request token.
                bool isShareRequest = utils.IsShareRequest(baseFileInfo.UserName).GetValueOrDefault(false);

                bool isShareViewRequest = utils.IsShareViewRequest(isShareRequest, baseFileInfo.WopiAction);
                string userInSessionId = isShareRequest ? baseFileInfo.UserId : string.Empty;

                result = await apiHelper.GetFileHashAsync(streamId,
                                                                    meldaRixUrl,
                                                                    completeZoneId,
                                                                    baseFileInfo.UserId,
                                                                    userInSessionId,
                                                                    baseFileInfo.FileId,
                                                                    logId,
                                                                    isShareRequest,
                                                                    isShareViewRequest);

                latestFileId = result?.SFLatestFileId;
                latestFileHash = result?.SFLatestFileHash;
            }

            // The database is read again after the storage call has finished. A request that wrote
            // an entry in the meantime keeps its entry, and this request's lock ids are not
            // stored. The storage-side lock taken above is not undone here.
            var values = dbHelper.GetItemFromDB(streamId);
            if (values != null)
            {
                Log.Info($"Item data already present in Dynamo. This means it is already locked with OfficeLockId: {values["OfficeLockId"]} and " +
                    $"SFLockId: {values["SfLockId"]}. And we already sent back 200 OK to OfficeOnline servers.");
                Log.Info($"This might happen because of network latency. Ignoring existing OfficeLockId: {lockInfo.OfficeLockId}, logId: {logId}");
            }
            else
            {
                await CreateAnEntryInDynamoDBAsync(streamId, baseFileInfo, lockInfo, firstRequestTime, currentTime, lockType, completeZoneId);
                Log.Debug($"PerformNewFileLockOperation() executed successfully. StreamId: {streamId}, sfLockId: {lockInfo.SfLockId}, officeLockId: {lockInfo.OfficeLockId}, " +
                                $"folderId: {baseFileInfo.FolderId}, ownerId: {lockInfo.OwnerId}, LockType: {lockType}, logId: {logId}");
            }

            // When storage returns neither a file id nor a hash, the response is Conflict. The
            // database entry may already have been written by this point.
            if (string.IsNullOrWhiteSpace(latestFileId) && string.IsNullOrWhiteSpace(latestFileHash))
            {
                return new WopiResponse()
                {
                    SFLatestFileId = latestFileId,
                    SFLatestFileHash = latestFileHash,
                    StatusCode = HttpStatusCode.Conflict
                };
            }

            return new WopiResponse()
            {
                SFLatestFileId = latestFileId,
                SFLatestFileHash = latestFileHash,
                StatusCode = HttpStatusCode.OK
            };
        }

        private async Task<Dictionary<string, string>> GetAllLockIdsForItemAsync(string streamId, string meldaRixUrl, string userId, string zoneId)
        {
            FileLock fileLockInSF = null;
            Dictionary<string, string> lockIds = new Dictionary<string, string>();
            // Both keys are always present, so callers can index the dictionary without checking.
            // Empty means "no lock".
            lockIds["OfficeLockId"] = string.Empty;
            lockIds["SfLockId"] = string.Empty;

            //If the item is present in Dynamo then it is already locked.
            var values = dbHelper.GetItemFromDB(streamId);
            // When a database entry exists, storage is not asked at all. SfLockId is then copied
            // from the database, including the placeholder text for files without
            // check-in/check-out.
            if (values != null)
            {
                lockIds["OfficeLockId"] = values["OfficeLockId"];
                lockIds["SfLockId"] = values["SfLockId"];
            }
            else
            {
                // Storage is asked only when the database has no entry. A storage lock found here
                // marks the file as locked from outside this server.
                fileLockInSF = await GetFileLockFromMeldaRixAsync(streamId, userId, meldaRixUrl, utils.GetCompleteZoneId(zoneId, null));
                if (fileLockInSF != null)
                {
                    lockIds["SfLockId"] = fileLockInSF.LockId;
                }
            }

            return lockIds;
        }

        /// <summary>
        /// Checks for existence of lock on file.
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <returns>2xx is returned in success else 4xx in exception/error.</returns>
        public async Task<WopiResponse> GetExistingLockInfo(string streamId, DateTime currentTime, string meldaRixUrl, string userId, string zoneId)
        {
            // OK with an empty lock id means the file is unlocked in both the database and
            // storage.
            var response = new WopiResponse { ExistingLockId = string.Empty, StatusCode = HttpStatusCode.OK, LockedByOtherInterface = string.Empty};

            Dictionary<string, string> lockIds = await GetAllLockIdsForItemAsync(streamId, meldaRixUrl, userId, zoneId);

            // An Office lock takes priority over a storage-only lock. Reading it also refreshes
            // LastAccessTime.
            if(!string.IsNullOrEmpty(lockIds["OfficeLockId"]))
            {
                Dictionary<string, string> updateInfo = new Dictionary<string, string>();
                updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                await UpdateDataInDynamoDB(streamId, updateInfo);
                response.ExistingLockId = lockIds["OfficeLockId"];
                return response;
            }
            else if(!string.IsNullOrEmpty(lockIds["SfLockId"]))
            {
                // The response carries the fixed text "SfLockId", not the storage lock's actual
                // id.
                response.ExistingLockId = "SfLockId";
                response.StatusCode = HttpStatusCode.Conflict;
                response.LockedByOtherInterface = "true";
                return response;
            }
            else
            {
                return response;
            }
        }

        /// <summary>
        /// Renames the file.
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <returns>2xx is returned in success else 4xx in exception/error.</returns>
        public async Task<WopiResponse> RenameFile(string streamId, string receivedLock, string meldaRixUrl, string userId, string zoneId,
                                                                string fileName, string requestedName, DateTime currentTime,
                                                                string logId, string meldaRixCorrelationId)
        {
           WopiResponse response = new WopiResponse { StatusCode = HttpStatusCode.OK };

            Dictionary<string, string> lockIds = await GetAllLockIdsForItemAsync(streamId, meldaRixUrl, userId, zoneId);
            Dictionary<string, string> updateInfo = null;
            if (!string.IsNullOrEmpty(lockIds["OfficeLockId"]))
            {
                response.ExistingLockId = lockIds["OfficeLockId"];
                updateInfo = new Dictionary<string, string>();
                updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());

                // There can be scenarios in which OO clients give browser control to users without refreshing the lock.
                // Hence, don't end the session for such scenarios. Lock mismatch must be resolved here.
                if (response.ExistingLockId != receivedLock) // Lockmismatch
                {
                    response.StatusCode = HttpStatusCode.Conflict;

                    // Refresh timer.
                    await UpdateDataInDynamoDB(streamId, updateInfo);
                    return response;
                }
            }
            else if(!string.IsNullOrEmpty(lockIds["SfLockId"]))
            {
                response.ExistingLockId = "SfLockId";
                response.StatusCode = HttpStatusCode.Conflict;
                response.LockedByOtherInterface = "true";
                return response;
            }

            try
            {
                // The extension always comes from the current fileName. For example, "Notes" with
                // "a.docx" becomes "Notes.docx".
                requestedName = utils.GetUtf8EncodedString(streamId, logId, requestedName);
                var renamedItem = await apiHelper.UpdateItemDetailsAsync(streamId, userId, meldaRixUrl, 
                                                                            utils.GetCompleteZoneId(zoneId, null),  
                                                                            requestedName + Path.GetExtension(fileName));

                // Reaching here means the file is not locked. Update the item in dynamodb if there is a lock stored in DynamoDB.
                if (updateInfo != null)
                {
                    updateInfo.Add("Title", renamedItem.Name);
                    await UpdateDataInDynamoDB(streamId, updateInfo);
                }

                response.RequestedName = requestedName;
                return response;
            }
            catch (ODataException oDataException)
            {
                if (oDataException.Message.Contains("Item not found") || oDataException.Message.Contains("The item that you requested could not be found in the system"))
                {
                    Log.Info($"Item moved or deleted in MeldaRix. StreamId: {streamId}");
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.RequestedName = requestedName;
                    return response;
                }
                else
                {
                    //For all other response codes, break flow and write error in logs.
                    Log.Error($"MeldaRix OdataException thrown in RenameFile() for streamId: {streamId}. \nException is {oDataException.ToString()}");
                    response.ExceptionMessage = oDataException.Message;
                    response.StatusCode = HttpStatusCode.BadRequest;
                    return response;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception thrown in RenameFile() for streamId: {streamId}. \nException is {e.ToString()}");
                response.ExceptionMessage = e.Message;
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        /// <summary>
        /// Checks if office online has correct lock on the file or not.
        /// </summary>
        /// <param name="streamId">StreamId of item.</param>
        /// <param name="currentTime">Current timestamp.</param>
        /// <param name="receivedLock">Lock sent by OfficeOnline.</param>
        /// <returns>2xx if lock matches else 400/409/500.</returns>
        public async Task<WopiResponse> ValidateFileLock(string streamId, string meldaRixUrl, string userId,
                                                                    string zoneId, DateTime currentTime, string receivedLock,
                                                                    string meldaRixCorrelationId)
        {
            var response = new WopiResponse { StatusCode = HttpStatusCode.OK };

            Dictionary<string, string> lockIds = await GetAllLockIdsForItemAsync(streamId, meldaRixUrl, userId, zoneId);
            Dictionary<string, string> updateInfo = null;
            if (!string.IsNullOrEmpty(lockIds["OfficeLockId"]))
            {
                response.ExistingLockId = lockIds["OfficeLockId"];
                updateInfo = new Dictionary<string, string>();
                updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());
                if (response.ExistingLockId != receivedLock) // Lockmismatch
                {
                    response.StatusCode = HttpStatusCode.Conflict;

                    // Refresh timer.
                    await UpdateDataInDynamoDB(streamId, updateInfo);
                    return response;
                }
            }
            else if (!string.IsNullOrEmpty(lockIds["SfLockId"]))
            {
                response.ExistingLockId = "SfLockId";
                response.StatusCode = HttpStatusCode.Conflict;
                response.LockedByOtherInterface = "true";
                return response;
            }

            return response;
        }

        /// <summary>
        /// Creates a child file.
        /// </summary>
        /// <param name="requestedName">Requested name of file.</param>
        /// <param name="relativeMode">Mode of renaming.</param>
        /// <param name="overwriteRelativeTarget">If true, The file with the supplied name is overwritten.</param>
        /// <param name="wopiEndpoint">WOPI endpoint URL.</param>
        /// <returns>200 if successful else 500.</returns>
        public async Task<WopiResponse> CreateChildFile(Stream inputStream, string streamId, string meldaRixUrl,
                                                        string requestedName, bool relativeMode, bool overwriteRelativeTarget,
                                                        string parentName, string parentStreamId,
                                                        string ownerId, string meldaRixSubDomain, string zoneId, 
                                                        string wopiEndpoint, string logId)
        {
            // A name that is only an extension is appended to the parent name. For example, parent
            // "Report" and ".pdf" give "Report.pdf".
            if (requestedName.StartsWith("."))
            {
                requestedName = parentName + requestedName;
                Log.Debug($"CreateChildFile(). RequestedName is only a file extension. New requested name: {requestedName}");
            }

            var response = new WopiResponse();

            string completeZoneId = utils.GetCompleteZoneId(zoneId, null);

            try
            {
                if (relativeMode)
                {
                    // If the requested name already exists, fail the request.
                    Item existingChild = (await apiHelper.EnumerateChildrenAsync(parentStreamId, meldaRixUrl, completeZoneId, ownerId)).FirstOrDefault(x => x.Name.Equals(requestedName));
                    if (existingChild != null)
                    {
                        Log.Debug($"File with requested name already exists in SF. StreamId: {streamId}, FolderId: {parentStreamId}, ExistingFileId: {existingChild.StreamID}, " +
                            $"RequestedName: {requestedName}");

                        // Relative mode without overwrite always fails when the name already
                        // exists.
                        if (!overwriteRelativeTarget)
                        {
                            Log.Error($"A file with this name already exists in MeldaRix. StreamId: {streamId}, FolderStreamId: {parentStreamId}, ExisintingFileStreamId: {existingChild.StreamID}, " +
                                $"OverwriteRelativeTarget: {overwriteRelativeTarget}, RequestedName: {requestedName}. Returning CONFLICT.");
                            response.StatusCode = HttpStatusCode.Conflict;
                            return response;
                        }

                        // Check whether the item is locked or not. If locked, return conflict, bit happens to be okay for OO.
                        // OO frontend is not well prepared for handling all types of collaboration related actions.
                        response = await GetExistingLockInfo(existingChild.StreamID, DateTime.Now.ToUniversalTime(), meldaRixUrl, ownerId, zoneId);
                        if (!string.IsNullOrWhiteSpace(response.ExistingLockId))
                        {
                            Log.Error($"A file with this name already exists in MeldaRix and is LOCKED. StreamId: {streamId}, FolderStreamId: {parentStreamId}, " +
                                $"ExisintingFileStreamId: {existingChild.StreamID}, ExistingLockId: {response.ExistingLockId}, RequestedName: {requestedName}. Returning CONFLICT.");
                            response.StatusCode = HttpStatusCode.Conflict;
                            return response;
                        }
                        // The response is reset so that fields set by the lock check do not end up
                        // in the success response.
                        response = new WopiResponse();
                    }
                }

                //At this point we may have a valid name to create a new child file with.
                var fileResponse = await apiHelper.UploadUsingClientSDKAsync(
                                                                    requestedName,
                                                                    requestedName,
                                                                    inputStream,
                                                                    parentStreamId,
                                                                    ownerId,
                                                                    string.Empty,
                                                                    meldaRixUrl,
                                                                    completeZoneId,
                                                                    false);

                Log.Debug($"New File created. StreamId: {streamId}, ParentStreamId: {parentStreamId}, NewFileId: {fileResponse[0].Id}, NewFileHash: {fileResponse[0].Hash}");

                // The returned details may be null when no access token can be obtained for the
                // new file. The status is still OK in that case.
                ItemInfo newFile = await CreateChildFileResponse(streamId, meldaRixUrl, completeZoneId, requestedName, fileResponse[0].Id, ownerId, wopiEndpoint, logId);

                response.FileDetails = newFile;
                response.StatusCode = HttpStatusCode.OK;
                response.FileDetails = newFile;
                return response;
            }
            catch (ODataException oDataException)
            {
                //For all other response codes, break flow and write error in logs.
                Log.Error($"OData exception thrown for streamId: {streamId}. Returning BAD REQUEST. RequestedName: {requestedName}, " +
                    $"\nException is {oDataException.ToString()}");
                response.ExceptionMessage = oDataException.Message;
                response.StatusCode = HttpStatusCode.BadRequest;
                return response;
            }
            catch (Exception e)
            {
                Log.Error($"Exception thrown in CreateChildFile() for streamId: {streamId}. Returning ServerError. \nException is {e.ToString()}");
                response.ExceptionMessage = e.Message;
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        private async Task<ItemInfo> CreateChildFileResponse(string streamId, string meldaRixUrl, string completeZoneId, string newFileName, string newFileId, 
            string ownerId, string wopiEndpoint, string logId)
        {
            var newFileAccessToken = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(await apiHelper.GetNewAccessTokenAsync(
                                                                                                                            streamId,
                                                                                                                            meldaRixUrl,
                                                                                                                            completeZoneId,
                                                                                                                            newFileId,
                                                                                                                            ownerId,
                                                                                                                            logId));
            var accessToken = newFileAccessToken.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken;
            // Null is returned instead of a URL without a token.
            if (string.IsNullOrEmpty(accessToken))
            {
                return null;
            }

            string url = $"{wopiEndpoint.TrimEnd('\\', '/')}/WopiServer/wopi/files/{newFileAccessToken.SFItemStreamId}?access_token={accessToken}";
            var newFileItemInfo = new ItemInfo
            {
                Name = newFileName,
                Url = url
            };

            return newFileItemInfo;
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="streamId">>StreamId of item.</param>
        /// <returns>200 if delete is complete with all others conditions resulting in appropriate response codes.</returns>
        public async Task<WopiResponse> DeleteFile(string streamId, string meldaRixUrl, string userId, string zoneId, DateTime currentTime)
        {
            // OK stays as the status only if the delete call succeeds.
            var response = new WopiResponse { StatusCode = HttpStatusCode.OK };

            Dictionary<string, string> lockIds = await GetAllLockIdsForItemAsync(streamId, meldaRixUrl, userId, zoneId);
            Dictionary<string, string> updateInfo = null;
            // Any Office lock blocks deletion, whoever holds it. It also refreshes the lock's
            // LastAccessTime.
            if (!string.IsNullOrEmpty(lockIds["OfficeLockId"]))
            {
                response.ExistingLockId = lockIds["OfficeLockId"];
                updateInfo = new Dictionary<string, string>();
                updateInfo.Add("LastAccessTime", currentTime.Ticks.ToString());

                // Refresh timer.
                await UpdateDataInDynamoDB(streamId, updateInfo);
                response.StatusCode = HttpStatusCode.Conflict;
                return response;
            }
            else if (!string.IsNullOrEmpty(lockIds["SfLockId"]))
            {
                response.ExistingLockId = "SfLockId";
                response.StatusCode = HttpStatusCode.Conflict;
                response.LockedByOtherInterface = "true";
                return response;
            }

            try
            {
                await apiHelper.DeleteItemAsync(streamId,
                                                                meldaRixUrl,
                                                                utils.GetCompleteZoneId(zoneId, null),
                                                                userId);
                Log.Debug($"DeleteFile successfully deleted file. StreamId: {streamId}");
                return response;
            }
            catch (ODataException oDataException)
            {
                if (oDataException.Message.Contains("Item not found") || oDataException.Message.Contains("The item that you requested could not be found in the system"))
                {
                    Log.Info($"Item moved or deleted in MeldaRix. StreamId: {streamId}");
                    response.StatusCode = HttpStatusCode.NotFound;
                    return response;
                }
                else
                {
                    // An exception rethrown here is not caught by the catch block below; it
                    // reaches the caller.
                    throw;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception thrown in DeleteFile() for streamId: {streamId}. \nException is {e.ToString()}");
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        /// <summary>
        /// Gets stream of a file.
        /// </summary>
        /// <returns>File stream and item version in success else nulls.</returns>
        public async Task<(Stream, string)> GetFileFromSFAsync(string streamId, string logId, BaseFileInfo baseFileInfo)
        {
            try
            {
                string meldaRixUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');

                string completeZoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);

                string creatorUserId = baseFileInfo.UserId;

                //Get user ID either from live link share or from signed request token.
                bool isShareRequest = utils.IsShareRequest(baseFileInfo.UserName).GetValueOrDefault();

                string userInSessionId = null;
                bool isLiveSharingActionInfoEnabled = false;

                if (isShareRequest)
                {
                    Share share = await apiHelper.GetShareAsync(streamId, creatorUserId, meldaRixUrl, completeZoneId, baseFileInfo.UserId, logId);
                    // Without a share creator, the stream comes from the download URL in the token
                    // and the version is null.
                    if (share.Creator == null)
                    {
                        Log.Debug($"Share Creator is null. Thus, using download url from baseFileInfo supplied via request's access token. StreamId: {streamId}, logId: {logId}");
                        var directStream = await apiHelper.GetFileStreamFromSCAsync(streamId, baseFileInfo.FileDirectDownloadUrl, logId);
                        Log.Debug($"GetFileFromSFAsync() executed successfully. StreamId: {streamId}, logId: {logId}, LatestItemId: {baseFileInfo.FileId}, LatestFileHash: {baseFileInfo.FileHash}");
                        return (directStream, null);
                    }
                    else // Sharer provides access to other user's content, fetch sharer's info as userId
                    {
                        // The creator's id replaces the requesting user's id, so the download info
                        // is fetched on the sharer's behalf.
                        creatorUserId = share.Creator.Id;
                        userInSessionId = share.Id;
                        isLiveSharingActionInfoEnabled = true;
                    }
                }

                BootStrapOperationsResult downloadMetaInformation = await apiHelper.GetDownloadInfoAsync(
                                                                                                            streamId,
                                                                                                            meldaRixUrl,
                                                                                                            completeZoneId,
                                                                                                            baseFileInfo.WopiAction,
                                                                                                            creatorUserId,
                                                                                                            userInSessionId,
                                                                                                            baseFileInfo.FileId,
                                                                                                            logId,
                                                                                                            isLiveSharingActionInfoEnabled);

                // The version is the hash when there is one, otherwise the latest file id.
                string itemVersion = string.IsNullOrWhiteSpace(downloadMetaInformation.SFLatestFileHash) ? downloadMetaInformation.SFLatestFileId : downloadMetaInformation.SFLatestFileHash;
                var stream = await apiHelper.GetFileStreamFromSCAsync(streamId, downloadMetaInformation.SFDownloadUrl, logId);
                Log.Debug($"GetFileFromSFAsync() executed successfully. StreamId: {streamId}, logId: {logId}, LatestItemId: {downloadMetaInformation.SFLatestFileId}, " +
                    $"LatestFileHash: {downloadMetaInformation.SFLatestFileHash}");
                return (stream, itemVersion);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in GetFileFromSFAsync. StreamId: {streamId}, logId: {logId}, \nExceptionDetails: {e.ToString()}");
                // Every failure is reduced to two nulls. The caller cannot tell a missing file
                // from another error.
                return (null, null);
            }
        }

        /// <summary>
        /// Enumerates ancestors of the file or root folder whose ID is supplied in request header.
        /// </summary>
        /// <returns>Array of Folder Urls where the first element is URL of root and 2xx is returned in success else 500.</returns>
        public async Task<AncestorsInfo> EnumerateAncestors(string streamId, BaseFileInfo baseFileInfo, string logId)
        {
            string meldaRixUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');

            string completeZoneId = utils.GetCompleteZoneId(baseFileInfo.ZoneId, null);

            string ancestors = await apiHelper.EnumerateAncestorsAsync(streamId,
                                                                        meldaRixUrl,
                                                                        completeZoneId,
                                                                        baseFileInfo.UserId);
            //Response will contain [RootId,MyRootId,FolderId1,FileId2,....,parentId]
            List<string> ancestorIds = ancestors.Split('/').ToList();
            var ancestorsInfo = new AncestorsInfo()
            {
                AncestorsWithRootFirst = new List<ItemInfo>()
            };
            //Root folder will start from second element hence skip first 2 elements.
            if (ancestorIds.Count > 2)
            {
                // Indexes 0 and 1 of the split path are never turned into links, so the returned
                // list starts at the third segment. With fewer than three segments the list stays
                // empty.
                for (int i = 2; i < ancestorIds.Count; i++)
                {
                    // Any segment starting with "a" is replaced by the literal "top" before its
                    // token is requested. That segment is then sent to GetNewAccessTokenAsync as
                    // "top" rather than its own id.
                    if (ancestorIds[i].StartsWith("a"))
                    {
                        ancestorIds[i] = "top";
                    }
                    var metaInfoResponse = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(await apiHelper.GetNewAccessTokenAsync(
                                                                                                                                streamId,
                                                                                                                                meldaRixUrl,
                                                                                                                                completeZoneId,
                                                                                                                                ancestorIds[i],
                                                                                                                                baseFileInfo.UserId,
                                                                                                                                logId));

                    // If no stream id comes back, "top" is used so the container URL still has a
                    // non-empty last path segment.
                    if (string.IsNullOrWhiteSpace(metaInfoResponse.SFItemStreamId))
                    {
                        metaInfoResponse.SFItemStreamId = "top";
                    }
                    string url = $"{metaInfoResponse.WopiEndpoint.TrimEnd('\\', '/')}/WopiServer/wopi/containers/{metaInfoResponse.SFItemStreamId}?" +
                                 $"access_token={metaInfoResponse.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken}";
                    ancestorsInfo.AncestorsWithRootFirst.Add(new ItemInfo
                    {
                        Url = url,
                        Name = metaInfoResponse.ItemName
                    });
                }
            }
            return ancestorsInfo;
        }

        /// <summary>
        /// Gets the URL to obtain the file.
        /// </summary>
        /// <param name="streamId">StreamId of item for which URL is to be obtained.</param>
        /// <returns>base url in success else null in error/exception case.</returns>
        public string GetWopiSrcUrl(string streamId)
        {
            return _config.WopiServerUrl.TrimEnd('\\', '/') + "/wopi/files/" + streamId;
        }

        public string GetHostEmbeddedViewUrl(string wopiAppUrl, string accessToken, string wopiSrcParam, string id,
            string logId)
        {
            if (string.IsNullOrWhiteSpace(wopiAppUrl))
            {
                Log.Debug($"GetHostEmbeddedViewUrl parameter: WopiAppUrl is null, streamId: {id}, logId: {logId}");
                return null;
            }

            // wopiAppUrl is used as is and must already end where a query parameter can follow,
            // such as "?" or "&". Neither value is URL-encoded.
            return wopiAppUrl + "access_token=" + accessToken + "&WOPISrc=" +
                   wopiSrcParam;
        }
    }
}

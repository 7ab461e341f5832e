/*
 * Exposes the lock service's WCF operations. Each one passes the incoming Request to the request
 * validator with the zone secret and encryption service to get a decrypted payload, forwards the
 * payload fields to the shared lock manager, and maps the result into a Response. Success starts
 * true and is cleared on any failure path. Exceptions are caught per operation, logged with the
 * file path when the payload was already decoded, and reported to the caller only as a generic
 * message. The manager and zone secret are static, so every service instance works against the
 * same lock state, and whichever constructor ran last sets the secret.
 */
using CICOHostLibrary.Common;
using CICOHostLibrary.Model;
using CICOHostLibrary.Resources;
using Microsoft.Extensions.Logging.Abstractions;
using MeldaRix.Libraries.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Security.Principal;

namespace CICOHostLibrary
{
    /// <summary>
    /// Contains WCF methods that are provided by service
    /// </summary>
    public class CICOHostService : ICICOHostService
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(CICOHostService));
        /// <summary>
        /// Shared by all service instances; the default constructor assigns it again, which yields
        /// the same singleton that CicoManager.GetInstance already returned.
        /// </summary>
        private static ICicoManager cicoManager = CicoManager.GetInstance();
        private IRequestValidator requestValidator;
        private IEncryptionService encryptionService;
        /// <summary>
        /// Static, so the value set by any constructor is seen by every instance and used in every
        /// later request validation.
        /// </summary>
        public static string ZoneSecret { get; set; }
        public CICOHostService()
        {
            // The zone secret is read from configuration on each construction and passed to every
            // ValidateAndFetchPayload call below.
            ZoneSecret = SzcConfiguration.GetInstance().GetZoneSecret();
            cicoManager = CicoManager.GetInstance();
            requestValidator = new RequestValidator();
            // Encryption service logging is discarded through the null logger, while this class
            // logs through log4net.
            encryptionService = new EncryptionService(NullLogger<EncryptionService>.Instance);
        }

        /// <summary>
        /// Lets callers inject collaborators; a null manager or validator falls back to the same
        /// defaults as the parameterless constructor, but szcConfiguration is dereferenced
        /// directly, so a caller must pass one.
        /// </summary>
        public CICOHostService(ISzcConfiguration szcConfiguration = null, ICicoManager _cicoManager = null, IRequestValidator _requestValidator = null)
        {
            ZoneSecret = szcConfiguration.GetZoneSecret();
            cicoManager = _cicoManager ?? CicoManager.GetInstance();
            requestValidator = _requestValidator ?? new RequestValidator();
        }

        /// <summary>
        /// This function is used by SF web to lock a file.
        /// Request Validator validates the request and returns a decrypted Request.
        /// Assumption is that there will be an existing link created by SF web
        /// </summary>
        /// <param name="request">Request</param>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        public Response<LockedFileInfo> LockFile(Request request)
        {
            log.Debug($"Enter");
            // Each failure path below clears Success and sets ErrorMessage before returning, so
            // Data is only filled on success.
            Response<LockedFileInfo> response = new Response<LockedFileInfo> { Success = true };
            // Declared outside the try so the catch block can log the file path; it stays null if
            // validation throws, hence the null-conditional access there.
            CICORequestsPayload cicoRequestPayload = null;
            try
            {
                // Throws when the request fails validation, which drops to the catch and returns
                // the generic error.
                cicoRequestPayload = requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
                log.Info($"Enter. FilePath: {cicoRequestPayload.FilePath}, TemporaryOperation: {cicoRequestPayload.TemporaryOperation}");

                // OldFilePath lets the manager move an existing entry to the new path when a
                // temporarily unlocked file is relocked under a different name.
                RequestedFile requestedFile = new RequestedFile { FilePath = cicoRequestPayload.FilePath, SFUserId = cicoRequestPayload.SFUserId, OldFilePath = cicoRequestPayload.OldFilePath };

                string errorMessage;
                // Returns the existing item when the same SFUserId already holds the lock, or a
                // new or updated item on success. Returns null with errorMessage set when another
                // user holds it, the service account lacks read/write permission on the folder, or
                // locking fails.
                CicoCache.CicoItem cicoItem = cicoManager.LockFile(requestedFile, cicoRequestPayload.TemporaryOperation, out errorMessage);
                if (cicoItem == null)
                {
                    response.Success = false;
                    response.ErrorMessage = errorMessage;
                    log.Warn($"FilePath : {cicoRequestPayload.FilePath}, Message : {response.ErrorMessage}");
                    return response;
                }

                // Reports the lock as stored by the manager, so a repeat lock by the same user
                // returns the original LockedTime and owner.
                response.Data = new LockedFileInfo
                {
                    FilePath = cicoItem.GetFullPath,
                    LockedTime = cicoItem.LockedTime,
                    UserId = cicoItem.SFUserId,
                    UserName = cicoItem.LockOwner
                };
                log.Info($"File locked, FilePath : {cicoRequestPayload.FilePath}");
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The exception detail goes only to the log; the caller always sees this fixed
                // text.
                response.ErrorMessage = "An error occurred";
                log.Error($"Exception occurred, FilePath:{cicoRequestPayload?.FilePath}, Exception:{ex}");
            }
            return response;
        }

        /// <summary>
        /// To Fetch the lock information for file at a filepath, as the input. If the file is locked, the LockedFileInfo is returned
        /// </summary>
        /// <param name="request"> The filePath for lock info, passed in request </param>
        /// <returns>Response</returns>
        public Response<LockedFileInfo> GetLockedFileInfo(Request request)
        {
            log.Debug($"Enter");
            Response<LockedFileInfo> response = new Response<LockedFileInfo> { Success = true };
            CICORequestsPayload cicoRequestPayload = null;
            try
            {
                cicoRequestPayload = requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
                log.Info($"Enter. FilePath: {cicoRequestPayload.FilePath}");
                // Reads the manager's checked-out list only; a file with no entry yields null.
                LockedFileInfo cicoItem = cicoManager.GetLockFile(cicoRequestPayload.FilePath);
                // An unlocked file is reported as a failure with a fixed message, not as a success
                // with empty data.
                if (cicoItem == null)
                {
                    response.Success = false;
                    response.ErrorMessage = "File not locked";
                    log.Warn($"FilePath : {cicoRequestPayload.FilePath}, Message : {response.ErrorMessage}");
                    return response;
                }

                response.Data = cicoItem;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = "An error occurred";
                log.Error($"GetLockFileInfo: Exception occurred, FilePath:{cicoRequestPayload?.FilePath}, Exception:{ex}");
            }
            return response;
        }

        /// <summary>
        /// This method is called by SF web to unlock file using service account instead of impersonation
        /// </summary>
        /// <param name="request">Request object with File path and the user name</param>
        /// <returns>true: if the file is unlocked, false: if the file was not locked</returns>
        public Response<bool> UnlockFileWithServiceAccount(Request request)
        {
            log.Debug($"Enter");
            Response<bool> response = new Response<bool> { Success = true };
            CICORequestsPayload cicoRequestPayload = null;
            try
            {
                cicoRequestPayload = requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
                log.Info($"Enter. FilePath: {cicoRequestPayload.FilePath}, Owner: {cicoRequestPayload.Owner}");

                // Both fields are required because the RequestedFile below is built from them; an
                // empty one fails without calling the manager.
                if (string.IsNullOrEmpty(cicoRequestPayload.FilePath) || string.IsNullOrEmpty(cicoRequestPayload.Owner))
                {
                    response.ErrorMessage = "Null or Invalid arguments";
                    log.Error(response.ErrorMessage);
                    response.Success = false;
                    return response;
                }

                RequestedFile requestedFile = new RequestedFile(cicoRequestPayload.Owner) { FilePath = cicoRequestPayload.FilePath };

                // Passing false removes the checked-out entry instead of marking it temporarily
                // unlocked. When no lock exists, the manager returns true with the message "File
                // was not locked", which still counts as success here.
                if (cicoManager.UnlockFile(requestedFile, false, out string errorMessage))
                {
                    log.Info($"File unlocked, FilePath : {cicoRequestPayload.FilePath}");
                }
                else
                {
                    response.Success = false;
                    response.ErrorMessage = errorMessage;
                    log.Warn($"FilePath:{cicoRequestPayload.FilePath}, Could not unlock file: {response.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = "An error occurred";
                log.Error($"Exception occurred, FilePath:{cicoRequestPayload?.FilePath}, Exception:{ex}");
            }
            return response;
        }

        /// <summary>
        /// This method is used to unlock an already locked file.
        /// Can only be called by the user holding the lock.
        /// </summary>
        /// <param name="request">file path to unlock, passed in Request</param>
        /// <returns>boolean: true, if operation is sucessful, else false</returns>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        public Response<bool> UnlockFile(Request request)
        {
            log.Debug($"Enter");
            Response<bool> response = new Response<bool> { Success = true };
            CICORequestsPayload cicoRequestPayload = null;
            try
            {
                cicoRequestPayload = requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
                log.Info($"Enter. FilePath: {cicoRequestPayload.FilePath}, TemporaryOperation: {cicoRequestPayload.TemporaryOperation}");
                RequestedFile requestedFile = new RequestedFile { FilePath = cicoRequestPayload.FilePath };

                // With TemporaryOperation true, the manager releases the file lock but keeps the
                // entry marked TemporarilyUnlocked, so a later LockFile with the same flag can
                // relock it.
                if (cicoManager.UnlockFile(requestedFile, cicoRequestPayload.TemporaryOperation, out string errorMessage))
                {
                    log.Info($"File unlocked, FilePath : {cicoRequestPayload.FilePath}");
                }
                else
                {
                    response.Success = false;
                    response.ErrorMessage = errorMessage;
                    log.Warn($"FilePath:{cicoRequestPayload.FilePath}, {response.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = "An error occurred";
                log.Error($"Exception occurred, FilePath:{cicoRequestPayload?.FilePath}, Exception:{ex}");
            }
            log.Debug($"Exit");

            return response;
        }

        /// <summary>
        /// Get Valid lock file inside folder.
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        public Response<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(Request request)
        {
            log.Debug($"Enter");
            Response<Dictionary<string, LockedFileInfo>> response = new Response<Dictionary<string, LockedFileInfo>> { Success = true };
            try
            {
                // An empty ParentPath makes the manager throw ArgumentException, which surfaces as
                // the generic error.
                CICORequestsPayload cicoRequestPayload = requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
                log.Debug($"ParentFolder: {cicoRequestPayload.ParentPath}");
                // Returns the cached map for this folder and then queues the folder for a
                // background refresh, so the result reflects the cache as it was before that
                // refresh.
                Dictionary<string, LockedFileInfo> CheckedOutFiles = cicoManager.GetListOfLockedFile(cicoRequestPayload.ParentPath);
                response.Data = CheckedOutFiles;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = "An error occurred";
                log.Error($"Exception occurred : {ex}");
            }
            log.Debug($"Exit");

            return response;
        }

        /// <summary>
        /// This would check whether the username passed in the request matches the owner of the lock for the file passed by the filepath
        /// and then would release the locks, if the owner and username match
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        public Response<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(Request request)
        {
            Response<Dictionary<string, LockedFileInfo>> response = new Response<Dictionary<string, LockedFileInfo>> { Success = true };
            log.Debug($"Enter");
            
            try
            {
                CICORequestsPayload cicoRequestPayload = requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
                // The operation requires impersonation, so this is the caller's Windows identity;
                // it must match the owner of every lock under the folder.
                string username = WindowsIdentity.GetCurrent().Name;
                log.Debug($"ParentFolder: {cicoRequestPayload.ParentPath} , Requested by user: {username}");
                // Null means failure, and statusCode tells which kind. LockedByDifferentUser means
                // some lock in the folder or its subfolders belongs to another user. Other codes
                // cover empty input, a missing directory, or a partial release whose unlocked
                // files were relocked.
                Dictionary<string, LockedFileInfo> lockedFileInfos = cicoManager.ReleaseLocksForFolderOps(cicoRequestPayload.ParentPath, username, out CICOStatusCode statusCode);
                if (lockedFileInfos == null)
                {
                    response.Success = false;
                    // Only the different-owner case sets a status code and a formatted message
                    // naming the folder and user; other failures get a generic resource message.
                    if (statusCode == CICOStatusCode.LockedByDifferentUser)
                    {
                        response.ciCoStatusCode = CICOStatusCode.LockedByDifferentUser;
                        response.ErrorMessage = string.Format(AppResources.Could_Not_Verify_Locks, cicoRequestPayload.ParentPath, username);
                    }
                    else
                    {
                        response.ErrorMessage = AppResources.Could_Not_Release_Locks;
                    }
                    log.Error($"Could not release locks for folder {cicoRequestPayload.ParentPath} , Error: {response.ErrorMessage}");
                }
                else
                {
                    // Holds every released lock, or an empty map when none existed; released
                    // entries are marked temporarily unlocked rather than removed, so they can be
                    // relocked later.
                    response.Data = lockedFileInfos;
                }

            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = "An error occurred";
                log.Error($"Exception occurred: {ex}");
            }
            log.Debug($"Exit");
            return response;
        }

        /// <summary>
        /// This would allow SF web to check if service is alive.
        /// </summary>
        public Response<bool> IsAlive(Request request)
        {
            log.Debug($"Enter");
            // Data stays true even when validation fails; only Success tells a rejected request
            // apart.
            Response<bool> response = new Response<bool> { Success = true, Data = true };
            try
            {
                // The payload is discarded; the call only checks that the request passes
                // validation with the zone secret.
                requestValidator.ValidateAndFetchPayload(request, ZoneSecret, encryptionService);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = "An error occurred";
                log.Error($"Exception occurred :-{ex}");
            }
            log.Debug($"Exit");
            return response;
        }
    }
}

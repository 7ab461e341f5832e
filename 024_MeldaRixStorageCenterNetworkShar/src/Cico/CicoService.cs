/*
 * Wraps the lock-service API client with logging, an enabled check and folder-level relock logic.
 * GetLockedFileInfo, ReleaseLocksForFolderOps and GetCheckedOutFiles return null without
 * contacting the client when IsCICOEnabled reports false. LockFile, UnlockFile, ReleaseLockAsync
 * and the heartbeat always go straight to the client. The dictionary from ReleaseLocksForFolderOps
 * has the shape ReacquireLocksAfterFolderOps takes, and the null returned when the feature is
 * disabled makes the reacquire return 0.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class CicoService : ICicoService
{
    private readonly ICicoApiClient _cicoClient;
    private readonly ILogger<CicoService> _logger;
    private readonly ICicoUtility _cicoUtility;

    public CicoService(ICicoApiClient cicoClient, ICicoUtility cicoUtility, ILogger<CicoService> logger)
    {
        _cicoClient = cicoClient ?? throw new ArgumentNullException(nameof(cicoClient));
        _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> RecordHeartbeatAsync()
    {
        _logger.LogDebug("Cico.RecordHeartbeatAsync called");

        // The bool from IsAliveAsync is not inspected: this method returns true whenever the call
        // completes, and any exception reaches the caller.
        await _cicoClient.IsAliveAsync();

        return true;
    }

    public async Task<bool> ReleaseLockAsync(RequestedFile requestedFile)
    {
        try
        {
            return await _cicoClient.UnlockFileWithServiceAccountAsync(requestedFile);
        }
        catch (Exception exception)
        {
            // Logs the path and owner, then rethrows so the caller still sees the failure.
            _logger.LogError(exception, $"ReleaseLock failed for requestedFile[filePath:{requestedFile.FilePath}, lockOwner:{requestedFile.Owner}]");
            throw;
        }
    }

    public async Task<LockedFileInfo?> GetLockedFileInfo(string filePath)
    {
        if (!_cicoUtility.IsCICOEnabled())
            return null; // CICO is not enabled
            
        return await _cicoClient.GetLockedFileInfo(filePath);
    }

    public async Task<LockedFileInfo?> LockFile(string filePath, string sfUserId, bool temporaryOperation = false, string oldFilePath = null)
    {
        return await _cicoClient.LockFile(filePath, sfUserId, temporaryOperation, oldFilePath);
    }

    public async Task<bool> UnlockFile(string filePath, bool temporaryOperation = false)
    {
        return await _cicoClient.UnlockFile(filePath, temporaryOperation);
    }

    public async Task<Dictionary<string, LockedFileInfo>?> ReleaseLocksForFolderOps(string folderPath)
    {
        if (!_cicoUtility.IsCICOEnabled())
            return null; // CICO is not enabled

        return await _cicoClient.ReleaseLocksForFolderOps(folderPath);
    }

    public async Task<Dictionary<string, LockedFileInfo>?> GetCheckedOutFiles(string parentFolderPath)
    {
        if (!_cicoUtility.IsCICOEnabled())
            return null; // CICO is not enabled

        return await _cicoClient.GetCheckedOutFiles(parentFolderPath);
    }

    /// <summary>
    /// After a folder operation (move/delete/upload/...), this method reacquires the locks for the given locked files. If the folder was moved, destPath contains the new folder path destination to update all files.
    /// </summary>
    public async Task<int> ReacquireLocksAfterFolderOps(Dictionary<string, LockedFileInfo>? unlockedFiles, string folderPath, string destPath = null, bool filePathsChanged = false)
    {
        // Null, as returned when the feature is disabled, means nothing was released, so nothing
        // is relocked.
        if (unlockedFiles == null)
        {
            return 0;
        }

        int relockedFilesCount = 0;

        foreach (var unlockedFile in unlockedFiles.Values)
        {
            var filePath = unlockedFile?.FilePath;
            // A null entry or a null FilePath is skipped with a warning and is not counted.
            if (filePath == null)
            {
                _logger.LogWarning("ReacquireLocksAfterMove - UnlockedFile does not contain filePath. Could not reacquire lock"); // should not happen
                continue;
            }

            try
            {
                if (filePathsChanged)
                {
                    // Moves the path to the destination folder by text replacement: with
                    // folderPath \\srv\a and destPath \\srv\b, the path \\srv\a\x.txt becomes
                    // \\srv\b\x.txt.
                    filePath = filePath.Replace(folderPath, destPath);
                }

                // Relocks as a temporary operation under the user who held the lock before it was
                // released; the count rises only when this call does not throw.
                await LockFile(filePath, unlockedFile.UserId, temporaryOperation: true);
   
                ++relockedFilesCount;
            }
            catch (Exception e)
            {
                // When the file is wrongfully locked by others, this exception will be thrown (because CICO rejects the change)
                _logger.LogWarning(e, $"ReacquireLocksAfterMove - Could not reacquire lock for file {filePath}");
            }
        }

        return relockedFilesCount;
    }
}

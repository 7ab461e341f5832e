/*
 * Supplies the connector's shared encryption key and clean-up helpers for finished uploads. The
 * key is loaded once from configuration into a static property, and GetEncryptionKey returns it to
 * FileUtility's id encryption and decryption. DeleteDirectory retries before giving up, and
 * CleanupUploadTempFolders uses it after reporting the upload's end. NSOnPremiseWrapper exposes
 * key handling as instance methods behind INSOnPremise.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.Libraries.V6Compatibility;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public class NSOnPremise
{
    /// <summary>
    /// An empty value means not loaded yet. Because the property is publicly settable, any
    /// assignment replaces the key for every later id encryption and decryption.
    /// </summary>
    public static string _encryptionKey { get; set; } = string.Empty;

    private static readonly ILogger<NSOnPremise> _logger = new SzcLogger<NSOnPremise>();
    private static readonly IAuthService _authService = new AuthService();

    /// <summary>
    /// Loads on first use: a call that finds the cache empty unprotects the configured value. If
    /// that also yields empty, the next call tries again.
    /// </summary>
    public static string GetEncryptionKey()
    {
        if (string.IsNullOrEmpty(_encryptionKey))
        {
	        _encryptionKey = PlatformEncryption.UnprotectBase64(V6Config.Get<NetworkShareConnectorOptions>().TempData3);
        }
        return _encryptionKey;
    }

    /// <summary>
    /// Recursive delete with up to 11 attempts (tries 0 to 10), 100 ms apart, about one second of
    /// waiting in all. Failures are logged and reported by returning false, never thrown.
    /// </summary>
    public static bool DeleteDirectory(string path)
    {
        var tries = 0;
        var finished = false;
        var message = "";
        do
        {
            try
            {
                Directory.Delete(path, true);
                finished = true;
            }
            catch (Exception ex)
            {
                message = $"Exception trying to delete {path}.";
                _logger.LogError(ex, message);

                if (tries == 10)
                {
                    break;
                }

                ++tries;
                System.Threading.Thread.Sleep(100);
            }
        } while (!finished);
        message = $"The result of trying a delete on {path} is {finished}";
        _logger.LogDebug(message);
        return finished;
    }

    /// <summary>
    /// The upload monitor is told first, with fileSize given as both done and total, before either
    /// temp folder is removed. The job's temp folder is deleted without impersonation and the
    /// folder in the target under it; a delete failure shows only in the log.
    /// </summary>
    public static void CleanupUploadTempFolders(string uploadID, long fileSize, string finalStatus, ThreadedUpload job, string tempFolderInTarget)
    {
        // Tell the UploadMonitor we're done...
        UploadList.FinishedOneStepUpload(uploadID, fileSize, fileSize, finalStatus);

        DeleteDirectory(job.TempDir);
        _authService.RunImpersonated(() => DeleteDirectory(tempFolderInTarget));
    }

}

public class NSOnPremiseWrapper : INSOnPremise
{
    public string GetEncryptionKey() => NSOnPremise.GetEncryptionKey();

    /// <summary>
    /// Both methods pass straight through to EncryptionService with the key the caller supplies,
    /// not the cached one.
    /// </summary>
    public string DecryptKeyAES(string encryptedKey, string passPhrase)
        => EncryptionService.Instance.DecryptFromBase64(encryptedKey, passPhrase);

    public string EncryptKeyAES(string key, string encryptionKey)
        => EncryptionService.Instance.EncryptToBase64(key, encryptionKey);
}

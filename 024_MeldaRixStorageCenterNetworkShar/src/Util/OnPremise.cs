using System;
using System.IO;
using System.Threading;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.Web.Shared.Authentication;

using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public class OnPremise
    {
        public static string _encryptionKey { get; set; } = string.Empty;
        private static readonly ILogger<OnPremise> _logger = new SzcLogger<OnPremise>();

        private static readonly IAuthService _authService = new AuthService();

        /// <summary>
        /// Swaps the base64 characters '/', '+' and '=' for '!', '-' and '_' so an id can sit in a
        /// URL path; for example "a+b/c=" becomes "a-b!c_". Null or empty input gives an empty
        /// string.
        /// </summary>
        public static string EncodeId(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return string.Empty;
            }
            else
            {
                return Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
            }
        }

        /// <summary>
        /// Reverses EncodeId by unescaping first and then mapping '!', '-' and '_' back to '/', '+'
        /// and '='. Any literal '-' or '_' in the input also turns into '+' or '='.
        /// </summary>
        public static string DecodeId(string encodedBase64)
        {
            if (string.IsNullOrEmpty(encodedBase64))
            {
                return string.Empty;
            }
            else
            {
                encodedBase64 = Uri.UnescapeDataString(encodedBase64);
                return encodedBase64.Replace('!', '/').Replace('-', '+').Replace('_', '=');
            }
        }

        /// <summary>
        /// Decrypts the key once and caches it in _encryptionKey; later calls reuse the cached
        /// value until it is set back to empty.
        /// </summary>
        public static string GetEncryptionKey()
        {
            if (string.IsNullOrEmpty(_encryptionKey))
            {
                var encKey = ConfigServiceHelpers.GetCIFSEncryptionKey(ConfigServiceHelpers.ConfigServerType.Localhost);
                var passPhrase = MeldaRix.Libraries.StorageCenter.OnPremise.GetPassPhraseFromRegistry();

                _encryptionKey = EncryptionService.Instance.DecryptFromBase64(encKey, passPhrase);
            }
            return _encryptionKey;
        }

        public static bool IsCIFSReadEnabled()
        {
            // The flag counts as enabled only when ReadEnabled equals "true" ignoring case; a
            // missing config or value reads as disabled.
            return ConfigServiceHelpers.GetCIFSConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost, true)?.ReadEnabled?.ToLower() == "true";
        }

        public static bool IsCIFSWriteEnabled()
        {
            // Same rule as the read flag: only a case-insensitive "true" enables writing.
            return ConfigServiceHelpers.GetCIFSConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost, true)?.WriteEnabled?.ToLower() == "true";
        }

        // Retry count expanded to handled the documented Windows issues with rmdir and Virus scanners
        // on Windows.  See - https://social.msdn.microsoft.com/Forums/Windows/en-US/4ebabbed-a606-4e86-a5a1-290936482807/c-code-to-delete-directory-fails-directory-not-empty-but-command-prompt-can-delete?forum=windowssdk
        //
        // Deleting a directory that contains files inside is a multi step process involving opening many handles, closing them,
        // waiting on the virus scanner etc. The normal unmanaged rmdir command will succeed if it happens one down at a time,
        // whereas the managed code wants to use FindFile, which will fail if some of these folder (containing files) have not yet
        // been cleaned up. A sleep added to the retry loop should help here.
        //
        public static bool DeleteDirectory(string path)
        {
            // Makes up to 11 attempts, the first plus 10 retries, with 100 ms between them, so it
            // gives up after about one second of sleeping.
            int retryCount                = 0;
            bool result                   = false;
            string retryLogMessage        = "";
            while (true)
            {
                try
                {
                    Directory.Delete(path, true);
                    result = true;
                    break;      // we are all done, break out of the loop
                }
                catch (Exception e)
                {
                    retryLogMessage = "Exception trying to delete " + path + ".";
                    // Every failed attempt is logged at error level, so a slow delete can log up
                    // to 11 errors.
                    _logger.LogError(e, retryLogMessage);
                    if (retryCount == 10)
                    {
                        break;      // No log here; we will log the result below
                    }
                    retryCount++;
                    Thread.Sleep(100);
                    continue;
                }
            }
            retryLogMessage = string.Format("The result of trying a delete on {0} is {1}", path, result);
            _logger.LogDebug(retryLogMessage);
            return result;
        }

        /// <summary>
        /// Marks the upload finished before deleting the temp folders. The target folder is deleted
        /// under impersonation, while the local TempDir is deleted as the process account. Delete
        /// failures are ignored here.
        /// </summary>
        public static void CleanupUploadTempFolders(string uploadID, long fileSize, string finalStatus, ThreadedUpload job, string tempFolderInTarget)
        {
            UploadList.FinishedOneStepUpload(uploadID, fileSize, fileSize, finalStatus);
            DeleteDirectory(job.TempDir);
            _authService.RunImpersonated<bool>(() => DeleteDirectory(tempFolderInTarget));
        }
    }
}

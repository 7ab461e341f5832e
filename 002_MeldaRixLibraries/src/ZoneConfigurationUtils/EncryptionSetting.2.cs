/*
 * Stores a zone's enable-encryption flag as the text True or False, AES-encrypted with the zone
 * passphrase, under the SCData5 entry of SCKeys.txt in the storage location, and reads it back.
 * Reading prefers that entry and falls back to the older SCData3 entry, which is decrypted with
 * the zone secret instead. All file access and crypto go through IOnPremiseWrapper. Every failure
 * is logged and reported as false, so false from IsEncryptionEnabled can mean either disabled or
 * unreadable.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using System.IO;

namespace MeldaRix.Libraries.ZoneConfigurationUtils
{
    /// <summary>
    /// Utility class to save and get encryption setting(Enable Encryption Checkbox) on a zone
    /// </summary>
    public class EncryptionSetting : IEncryptionSetting
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private const string SCKeysFileName = "SCKeys.txt";
        private const string EncryptionSettingKeyNew = "SCData5";
        /// <summary>
        /// The older entry name is only read as a fallback and is never written here.
        /// </summary>
        private const string EncryptionSettingKeyOld = "SCData3";

        /// <summary>
        /// With no argument a new OnPremiseWrapper is created; passing one replaces all file and
        /// crypto access.
        /// </summary>
        public EncryptionSetting(IOnPremiseWrapper onPremiseWrapper = null)
        {
            _onPremiseWrapper =  onPremiseWrapper ?? new OnPremiseWrapper();
        }

        public bool SaveEncryptionSetting(bool enableEncryption, string storageLoc = null)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(SaveEncryptionSetting)} Enter");
            // Only the save path clears the wrapper cache; IsEncryptionEnabled reads without
            // clearing it.
            _onPremiseWrapper.ClearOnPremiseCache();
            try
            {
                string zonePassphrase = _onPremiseWrapper.GetPassPhrase();
                // The passphrase is required because it is the encryption key for the stored
                // value.
                if (string.IsNullOrEmpty(zonePassphrase))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(SaveEncryptionSetting)} Cannot complete operation. Passphrase is empty");
                    return false;
                }
                // Only null falls back to the configured StorageLocation; an explicitly passed
                // empty string is kept and rejected just below.
                storageLoc = storageLoc ?? V6Config.Get<StorageCenterOptions>().StorageLocation;
                if (string.IsNullOrEmpty(storageLoc))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(SaveEncryptionSetting)} Cannot complete operation. Storage Location is empty");
                    return false;
                }
                // bool.ToString yields "True" or "False", which IsEncryptionEnabled later parses
                // back.
                var encryptedKey = _onPremiseWrapper.EncryptKeyAES(enableEncryption.ToString(), zonePassphrase, true);

                //Store the encrypted key on disk
                if (!_onPremiseWrapper.StoreKeyOnDisk(EncryptionSettingKeyNew, encryptedKey, storageLoc, SCKeysFileName))
                {
                    // Saving writes only the SCData5 entry; an existing SCData3 entry stays, but
                    // the reader ignores it once SCData5 is present.
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(SaveEncryptionSetting)} ERROR: Could not modify the configuration file: {SCKeysFileName}");
                    return false;
                }
            }
            catch (IOException ex)
            {
                {
                    // IOException is caught ahead of the general handler, so file problems get
                    // their own log text; both handlers return false.
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(SaveEncryptionSetting)} IOException thrown when trying to save Encryption Setting {ex}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    $"{nameof(SaveEncryptionSetting)} Problem Encrypting the Encr Setting {ex}");
                return false;
            }
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(SaveEncryptionSetting)} Exit");
            return true;
        }

        public bool IsEncryptionEnabled()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(IsEncryptionEnabled)} Enter");
            // Starts false, so any early return or failed parse reports encryption as off.
            bool isEncryptionEnabled = false;
            try
            {
                string passphrase = _onPremiseWrapper.GetPassPhrase();
                if (string.IsNullOrEmpty(passphrase))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(IsEncryptionEnabled)} Cannot complete operation. Passphrase is empty");
                    return false;
                }
                // Always uses the configured location; a setting saved with a different storageLoc
                // is not seen here.
                string storageLoc = V6Config.Get<StorageCenterOptions>().StorageLocation;
                if (string.IsNullOrEmpty(storageLoc))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(IsEncryptionEnabled)} Cannot complete operation. Storage Location is empty");
                    return false;
                }
                var encryptedValueKeyNew = _onPremiseWrapper.ReadKeyFromFile(EncryptionSettingKeyNew, storageLoc, SCKeysFileName, false);
                string enableEncryptionStrValue = string.Empty;
                // Falls back to SCData3 only when SCData5 is missing or empty.
                if (string.IsNullOrEmpty(encryptedValueKeyNew))
                {
                    // The passphrase check above still applies on this branch, even though the old
                    // value is decrypted with the zone secret.
                    var encryptedValueKeyOld = _onPremiseWrapper.ReadKeyFromFile(EncryptionSettingKeyOld, storageLoc, SCKeysFileName, false);
                    if (string.IsNullOrEmpty(encryptedValueKeyOld))
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Information,
                            $"{nameof(IsEncryptionEnabled)} Encryption key read from the location {storageLoc} is null or empty. Could mean that encryption is not enabled.");
                        return false;
                    }
                    var zoneSecret = _onPremiseWrapper.GetZoneSecret();
                    if (string.IsNullOrEmpty(zoneSecret))
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                            $"{nameof(IsEncryptionEnabled)} Cannot complete operation. Zone Secret is empty");
                        return false;
                    }
                    enableEncryptionStrValue = _onPremiseWrapper.DecryptKeyAES(encryptedValueKeyOld, zoneSecret, true);
                }
                else
                {
                    enableEncryptionStrValue = _onPremiseWrapper.DecryptKeyAES(encryptedValueKeyNew, passphrase, true);
                }
                // An empty decryption result is treated as a failure rather than as false.
                if (string.IsNullOrEmpty(enableEncryptionStrValue))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                        $"{nameof(IsEncryptionEnabled)} Problem decrypting encryption key");
                    return false;
                }
                // TryParse ignores case and surrounding whitespace. Text that is not a boolean
                // leaves the out value false, and the returned success flag is not checked.
                Boolean.TryParse(enableEncryptionStrValue, out isEncryptionEnabled);

                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                    $"{nameof(IsEncryptionEnabled)} IsEncryptionEnabled = {isEncryptionEnabled}");
            }
            catch (IOException ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    $"{nameof(IsEncryptionEnabled)} IOException thrown when trying to read Encryption Setting {ex}");
                return false;
            }
            catch (Exception e)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                    $"{nameof(IsEncryptionEnabled)} Exception occurred {e}");
                return false;
            }
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(IsEncryptionEnabled)} Exit");
            return isEncryptionEnabled;
        }
    }
}

/*
 * Stores and reads a per-zone on-disk encryption flag as an encrypted entry in SCKeys.txt under
 * the storage location. Saving always writes "True" or "False" under the newer entry name,
 * encrypted with the passphrase. Reading prefers that entry and falls back to the older one,
 * decrypted with the zone secret, so files written by older components stay readable. All key-file
 * and crypto work goes through IOnPremiseWrapper, and both methods turn every problem into a
 * logged false result instead of an exception.
 */
using System;
using System.IO;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.Libraries.ZoneConfigurationUtils
{

    /// <summary>
    /// Class to manage where the OnPremise Encryption Setting is saved and looked up. This Setting is used in meldarixscwebclient to check if ODE is enabled for the zone or not.
    /// Note that deleting the SCKeys.txt file is a way to disable On prem encr if it is toggled to false by mistake
    /// </summary>
    public class EncryptionSetting : IEncryptionSetting
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;

        public EncryptionSetting(IOnPremiseWrapper onPremiseWrapper = null)
        {
            // A null argument gives the default OnPremiseWrapper. A supplied wrapper replaces all
            // file and crypto access.
            _onPremiseWrapper = onPremiseWrapper ?? new OnPremiseWrapper();
        }

        private const string SCKeysFileName = "SCKeys.txt"; //Extended from KeyFileManager.cs

        private const string EncryptionSettingKeyNew = "SCData5"; //New Key Name for ODE Enabled bool - for V6.16 and later
        private const string EncryptionSettingKeyOld = "SCData3"; //Use this if the new key is not in SCKeys.txt. This is required to make sure that v6.16 code could work along with V6.15 meldarixscwebclient and proxegzservice

        public bool SaveEncryptionSetting (bool enableEncryption, string storageLoc = null)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(SaveEncryptionSetting)} Enter");

            // This runs before the try, so the cache is cleared even when the save later fails. An
            // exception here escapes to the caller uncaught.
            _onPremiseWrapper.ClearOnPremiseCache();

            try
            {
                string passPhrase = _onPremiseWrapper.GetPassPhrase();
                if (string.IsNullOrEmpty(passPhrase))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(SaveEncryptionSetting)} Cannot complete operation. Passphrase is empty");
                    return false;
                }

                // A caller-supplied location wins. Otherwise the location comes from
                // StorageCenterOptions, and a null options object throws, which the general catch
                // turns into false.
                storageLoc = storageLoc ?? V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation;
                if (string.IsNullOrEmpty(storageLoc))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(SaveEncryptionSetting)} Cannot complete operation. Storage Location is empty");
                    return false;
                }

                // bool.ToString gives "True" or "False", which IsEncryptionEnabled parses back.
                // The third argument is true here and in every decrypt call below, so the writer
                // and the reader match.
                string toWrite = _onPremiseWrapper.EncryptKeyAES(enableEncryption.ToString(), passPhrase, true);
                // Only the new entry is written. Any old entry stays on disk, but readers stop
                // consulting it once the new entry exists.
                if (!_onPremiseWrapper.StoreKeyOnDisk(EncryptionSettingKeyNew, toWrite, storageLoc, SCKeysFileName))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(SaveEncryptionSetting)} ERROR: Could not modify the configuration file: " + SCKeysFileName);
                    return false;
                }
            }
            catch (IOException ioException)
            {
                // IOException is caught first only to log a distinct message; both catches return
                // false.
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(SaveEncryptionSetting)} IOException thrown when trying to save Encryption Setting {ioException}");
                return false;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(SaveEncryptionSetting)} Problem Encrypting the Encr Setting {ex}");
                return false;
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(SaveEncryptionSetting)} Exit");

            return true;
        }

        /// <summary>
        /// Returns the Encryption Setting from disk. This setting is used in meldarixscwebclient to check if ODE is enabled for the zone or not.
        /// </summary>
        /// <returns></returns>
        public bool IsEncryptionEnabled ()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(IsEncryptionEnabled)} Enter");
            // Starts false, so any exit before a successful parse reports encryption as disabled.
            bool isEncrEnabled = false;

            try
            {
                // The passphrase is required even when only the old entry exists and the zone
                // secret is used to decrypt it.
                string passPhrase = _onPremiseWrapper.GetPassPhrase();
                if (string.IsNullOrEmpty(passPhrase))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(IsEncryptionEnabled)} Cannot complete operation. Passphrase is empty");
                    return false;
                }

                string storageLoc = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation;
                if (string.IsNullOrEmpty(storageLoc))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(IsEncryptionEnabled)} Cannot complete operation. Storage Location is empty");
                    return false;
                }

                //Read SCKeys Key SCData5. If it is null or empty then use the old SCData3 key and pass in ZoneSecret to decrypt as the EncodingKey
                string encrEncryptionKey = _onPremiseWrapper.ReadKeyFromFile(EncryptionSettingKeyNew, storageLoc, SCKeysFileName, false);
                string decryptedEncrSetting = string.Empty;
                // An empty new entry triggers the fallback just as a missing one does.
                if (String.IsNullOrEmpty(encrEncryptionKey))
                {
                    string encrEncryptionKeyOld = _onPremiseWrapper.ReadKeyFromFile(EncryptionSettingKeyOld, storageLoc, SCKeysFileName, false);
                    if (string.IsNullOrEmpty(encrEncryptionKeyOld))
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Information, $"{nameof(IsEncryptionEnabled)} Encryption key read from the location {storageLoc} is null or empty. Could mean that encryption is not enabled.");
                        // Finding no entry under either name counts as encryption off, not as an
                        // error.
                        return false;
                    }

                    string zoneSecret = _onPremiseWrapper.GetZoneSecret();
                    if (string.IsNullOrEmpty(zoneSecret))
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(IsEncryptionEnabled)} Cannot complete operation. Zone Secret is empty");
                        return false;
                    }

                    decryptedEncrSetting = _onPremiseWrapper.DecryptKeyAES(encrEncryptionKeyOld, zoneSecret, true); //Use old key and decrypt with old key
                }
                else
                {
                    // When both entries exist, the new one always wins, even if the two disagree.
                    decryptedEncrSetting = _onPremiseWrapper.DecryptKeyAES(encrEncryptionKey, passPhrase, true);
                }

                if (string.IsNullOrEmpty(decryptedEncrSetting))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(IsEncryptionEnabled)} Problem decrypting encryption key");
                    return false;
                }
                // TryParse ignores case and surrounding whitespace, so "true" and " True " both
                // enable encryption. Any other text leaves the flag false without an exception.
                Boolean.TryParse(decryptedEncrSetting, out isEncrEnabled);

                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(IsEncryptionEnabled)} IsEncryptionEnabled = {isEncrEnabled}");
            }
            catch (IOException ioException)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(IsEncryptionEnabled)} IOException thrown when trying to read Encryption Setting {ioException}");
                return false;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"{nameof(IsEncryptionEnabled)} Exception occurred {ex}");
                return false;
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"{nameof(IsEncryptionEnabled)} Exit");

            // A caller cannot tell a disabled setting from a read or decrypt failure, since both
            // yield false.
            return isEncrEnabled;
        }
    }
}

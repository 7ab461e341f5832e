/*
 * Runs a one-time check at startup that decides whether on-premises data needs encryption, then
 * reports the result. If the config service is ready, PreEncryptionCheckAsync runs at once.
 * Otherwise, or if asking throws, a repeating timer polls until the service is ready, stops itself
 * and runs the check. The check does nothing if the settings file already holds
 * IsEncryptionNeeded. If not, it tries expired zone secrets from oldest to newest, then the
 * current zone secret, until one decrypts the stored key. It writes the flags and a creation date
 * range to the settings file and sends telemetry. The helpers and the check share state through
 * instance fields, so StorageLocation must be set before the helpers run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EncryptionService.Helpers;
using EncryptionService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using Timer = System.Timers.Timer;

namespace EncryptionService.Services
{
    public class EvaluateEncryptionSettings : IEvaluateEncryptionSettings
    {
        /// <summary>
        /// Each dependency is required; a null argument throws ArgumentNullException naming it.
        /// </summary>
        public EvaluateEncryptionSettings(IApiHelper apiHelper,

            IOnPremiseWrapper onPremiseWrapper, IConfigServiceWrapper configServiceWrapper,
            IUtils utils)
        {
            _apiHelper = apiHelper ?? throw new ArgumentNullException(nameof(apiHelper));
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
            _configServiceWrapper =
                configServiceWrapper ?? throw new ArgumentNullException(nameof(configServiceWrapper));
            _utils = utils ?? throw new ArgumentNullException(nameof(utils));
        }

        #region Variables

        #region Global Variables

        /// <summary>
        /// Read from the registry at the start of each check and used as the folder for both
        /// settings files.
        /// </summary>
        private string StorageLocation;
        /// <summary>
        /// Set once any secret decrypts the key; it stops further secrets being tried.
        /// </summary>
        private bool WasKeyDecrypted;
        private readonly IApiHelper _apiHelper;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IConfigServiceWrapper _configServiceWrapper;
        private readonly IUtils _utils;

        #endregion

        #region Constants

        private const string SCData3 = "SCData3";
        private const string SCData5 = "SCData5";

        #endregion

        #region  Telemetry Data

        /// <summary>
        /// Telemetry fields. Their defaults (false, and the default DateTime) are what gets
        /// reported when no key is found or nothing decrypts.
        /// </summary>
        private bool IsEncryptionNeeded;
        private bool WasEncryptionFlagToggled;
        private bool IsMultiTenant;
        private DateTime RunTime;

        #endregion

        #endregion

        #region Members

        #region Public

        /// <summary>
        /// Starts the MeldaRix On-Premises Encryption Service
        /// </summary>
        /// <returns></returns>
        public async Task StartEncryptionServiceAsync()
        {
            try
            {
                // If this call throws, the catch below starts the retry timer as well.
                if (_configServiceWrapper.IsCSConfigured())
                {
                    LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "ConfigService is initialized, starting encryption service");
                    await PreEncryptionCheckAsync().ConfigureAwait(false);
                }
                else
                {
                    LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "Config Service is not configured");
                    // The check is deferred to OnTimedEvent, which runs it once the config service
                    // reports it is configured.
                    StartTimer();
                }
            }
            catch (Exception exception)
            {
                LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                    LogMessageType.VERBOSE_LOGGING,
                    $"Got Exception from Config Service - Starting startup timer for encryption service - {exception}");
                StartTimer();
            }
        }

        #endregion

        #region Private

        #region Logic

        private async Task PreEncryptionCheckAsync()
        {
            LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                "EncryptionService::PreEncryptionCheckAsync Enter");
            try
            {
                // Determine if this has already been ran
                StorageLocation = _onPremiseWrapper.GetRegistryValue("StorageLocation");
                // Both conditions must hold: the settings file must exist and have a non-empty
                // IsEncryptionNeeded entry. A file without that entry lets the check run again.
                if (File.Exists(Path.Combine(StorageLocation, "EncryptionServiceSettings.txt")) &&
                    !string.IsNullOrEmpty(_onPremiseWrapper.ReadKeyFromFile("IsEncryptionNeeded", StorageLocation,
                        "EncryptionServiceSettings.txt")))
                {
                    LogManager.WriteLog(LogLevel.INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "PreEncryptionCheck has already been completed");
                    return;
                }

                //check whether the encryption key stored on disk can be decrypted with one of the zone secrets
                var key = _onPremiseWrapper.ReadKeyFromFile(SCData3, StorageLocation, "SCKeys.txt");

                // The key comes from the SCData3 entry in SCKeys.txt. When it is empty, no secret
                // is tried, IsEncryptionNeeded stays false and RunTime keeps its default.
                if (!string.IsNullOrEmpty(key))
                    await SetConfigValueIfZoneSecretMatchesAsync(key).ConfigureAwait(false);
                else
                    LogManager.WriteLog(LogLevel.INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "Encryption key read from the location " + StorageLocation +
                        " is null or empty. Could mean that encryption is not enabled.");

                // Also covers the toggled case. The helper writes "true" and then clears the
                // field, so this line overwrites the file entry with "false".
                if (!IsEncryptionNeeded)
                {
                    LogManager.WriteLog(LogLevel.INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "Encryption Service run is not required");
                    _utils.SetConfigValues("IsEncryptionNeeded", "false", StorageLocation,
                        "EncryptionServiceSettings.txt");
                }

                // A missing or non-boolean registry value counts as false.
                IsMultiTenant = bool.TryParse(_onPremiseWrapper.GetRegistryValue("IsMultiTenant"), out var val) && val;
                var runtimeZoneTime = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                // RunTime holds a UTC creation date, so it is marked as UTC before being converted
                // to Eastern time. If the Windows zone id is not found, the lookup above throws
                // into the catch below.
                var runTimeEst = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(RunTime, DateTimeKind.Utc),
                    runtimeZoneTime);
                LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                    "Send Telemetry");
                // Sent after the flags are final, so the telemetry matches what was written to the
                // settings file.
                await _apiHelper.SendEncryptionStatusAsync(_onPremiseWrapper.GetZoneID(), IsEncryptionNeeded, IsMultiTenant,
                    WasEncryptionFlagToggled, runTimeEst).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Every failure in the check, including telemetry, is logged and swallowed. The
                // exit log still runs.
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("Exception: \n{0} \n{1}", exception.Message, exception.StackTrace));

            }

            LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                "EncryptionService::PreEncryptionCheckAsync Exit");
        }

        /// <summary>
        /// Check whether the secret belongs to active zone and if so store it in the local file
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="key"></param>
        private void SetEncryptionFlagIfDecryptPossible(string secret, string key)
        {
            LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                LogMessageType.VERBOSE_LOGGING,
                "EncryptionService::SetEncryptionFlagIfDecryptPossible Enter");
            // A non-empty result means this secret decrypted the key; an empty result means it did
            // not match, and nothing is written.
            var strippedToggledKey = _onPremiseWrapper.DecryptKeyAES(key, secret, true);
            if (!string.IsNullOrEmpty(strippedToggledKey))
            {
                // Set before the value is examined, so a match ends the search even when the
                // decrypted value is "false".
                WasKeyDecrypted = true;
                LogManager.WriteLog(LogLevel.INFO,
                    LogMessageType.VERBOSE_LOGGING,
                    "Encryption Flag has been decrypted");
                // bool.TryParse ignores case, so "True" also counts. Any value that is not true
                // leaves the flags alone, but the value is still re-encrypted and stored below.
                if (bool.TryParse(strippedToggledKey, out var isNeeded) && isNeeded)
                {
                    _utils.SetConfigValues("IsEncryptionNeeded", "true", StorageLocation,
                        "EncryptionServiceSettings.txt");
                    // Example: decrypting with an older expired secret gives "true", so encryption
                    // is needed and the flag stays true.
                    IsEncryptionNeeded = true;

                    //compare the encryption secret to the zone secret to determine if the flag has been toggled.
                    if (secret.Equals(_onPremiseWrapper.GetZoneSecret()))
                    {
                        // The key decrypts with the zone's current secret, so the run is recorded
                        // as a toggle, not as needing encryption.
                        _utils.SetConfigValues("WasEncryptionFlagToggled", "true", StorageLocation,
                            "EncryptionServiceSettings.txt");
                        WasEncryptionFlagToggled = true;
                        // Only the in-memory flag is cleared here; PreEncryptionCheckAsync then
                        // writes "false" over the "true" stored above.
                        IsEncryptionNeeded = false;
                    }
                }

                //Encrypt the stripped value with AES before storing it
                var encrryptedKeyValue =
                    _onPremiseWrapper.EncryptKeyAES(strippedToggledKey, _onPremiseWrapper.GetPassPhrase(), true);

                //here is where we set the flag is IsEncryptionNeeded to true or false.
                _utils.SetConfigValues(SCData5, encrryptedKeyValue, StorageLocation, "SCKeys.txt");
            }

            // After a match, the decrypted value has been re-encrypted with the pass phrase and
            // saved as SCData5 in SCKeys.txt.
            LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                LogMessageType.VERBOSE_LOGGING,
                "EncryptionService::SetEncryptionFlagIfDecryptPossible Exit");
        }

        /// <summary>
        ///     Get the expired secrets of the current zone, ordered from oldest to newest,
        ///     and find the first one that decrypts the encryption key read from disk.
        ///     Then store the resulting flags and the creation date range in the settings file.
        /// </summary>
        /// <param name="key">Current Zone's Encryption Key</param>
        private async Task SetConfigValueIfZoneSecretMatchesAsync(string key)
        {
            LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                LogMessageType.VERBOSE_LOGGING,
                "EncryptionService::SetConfigValueIfZoneSecretMatchesAsync Enter");
            // Ordered by creation date; entries with no creation date sort first.
            var zoneId = _onPremiseWrapper.GetZoneID();
            var zoneSecrets = (await _apiHelper.GetExpiredZoneSecretsAsync(zoneId).ConfigureAwait(false))
                .OrderBy(x => x.CreatedDateTimeUTC).ToList();

            //start at MaxValue in case there are no expired secrets
            var minCreateDateTime = DateTime.MaxValue;

            // minCreateDateTime starts at DateTime.MaxValue, which is what gets stored when the
            // list is empty.
            foreach (ZoneSecret item in zoneSecrets)
            {
                LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                    LogMessageType.VERBOSE_LOGGING,
                    $"Time - {item.CreatedDateTimeUTC}");
                // Example with secrets from Jan, Mar and Jun where Mar decrypts: the loop leaves
                // minCreateDateTime at Mar, then the Jun pass sets it to Jun and breaks. If none
                // match, it ends at Jun, the last one tried.
                if (!WasKeyDecrypted)
                {
                    SetEncryptionFlagIfDecryptPossible(item.Secret, key);
                    // A secret without a creation date makes .Value throw, which ends the whole
                    // check in the caller's catch.
                    minCreateDateTime = item.CreatedDateTimeUTC.Value;
                }

                else
                {
                    minCreateDateTime = item.CreatedDateTimeUTC.Value;
                    // Stops one item after the match; the matched secret's own date is not kept.
                    break;
                }
            }

            //in case the key doesn't match with the values supplied in the array, set the key
            //based on the default zone secret value.
            if (!WasKeyDecrypted)
            {
                // The current zone secret is the last one tried; a match here is treated as a
                // toggle by the helper.
                SetEncryptionFlagIfDecryptPossible(_onPremiseWrapper.GetZoneSecret(), key);
            }

            // ToShortDateString keeps only the date part, in the current culture's format.
            _utils.SetConfigValues("creationMinDate", 
                minCreateDateTime.ToShortDateString(), 
                StorageLocation, "EncryptionServiceSettings.txt");

            // The upper bound is the current local time converted to Eastern time and stored with
            // its time of day.
            var endDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
                DateTime.Now, "Eastern Standard Time");
            
            _utils.SetConfigValues("creationMaxDate",
                endDate.ToString(), 
                StorageLocation, "EncryptionServiceSettings.txt");

            // The telemetry run time is the same lower-bound date, still treated as UTC.
            RunTime = minCreateDateTime;

            LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                LogMessageType.VERBOSE_LOGGING,
                "EncryptionService::SetConfigValueIfZoneSecretMatchesAsync Exit");
        }

        #endregion

        #region TimerEvents

        /// <summary>
        /// The event that will fire periodically
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private async void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Timer events run on a thread-pool thread, and an exception escaping an async void
            // handler would not reach a caller. Everything is caught here.
            try
            {
                if (_configServiceWrapper.IsCSConfigured())
                {
                    LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "ConfigService is initialized after interval, starting encryption service");

                    // Stopped before the check so that the auto-resetting timer does not start the
                    // check again while it is running.
                    startupTimer.Stop();
                    await PreEncryptionCheckAsync();
                }
                else
                {
                    // The timer keeps firing at the configured interval until the config service
                    // reports it is configured.
                    LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                        LogMessageType.VERBOSE_LOGGING,
                        "Interval elapsed, Config Service still initialization is false");
                }
            }
            catch (Exception exception)
            {
                LogManager.WriteLog(LogLevel.VERBOSE_INFO,
                    LogMessageType.VERBOSE_LOGGING,
                    $"Interval elapsed, Config Service still not initialized - {exception}");
            }
        }

        /// <summary>
        /// Created disabled; it only runs after StartTimer.
        /// </summary>
        private readonly Timer startupTimer = new Timer
        {
            Enabled = false
        };

        private void StartTimer()
        {
            // The handler is added on each call to StartTimer.
            startupTimer.Elapsed += OnTimedEvent;
            // Example: a setting of 1 hour gives 3,600,000 ms. System.Timers.Timer rejects an
            // interval that is not positive or exceeds Int32.MaxValue.
            startupTimer.Interval = TimeSpan.FromHours(Configurations.TimerInHours).TotalMilliseconds;
            // Keeps firing until OnTimedEvent stops it.
            startupTimer.AutoReset = true;
            startupTimer.Start();
        }

        #endregion

        #endregion

        #endregion
    }
}

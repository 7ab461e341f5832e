/*
 * Fixed message text: paired Enter/Exit strings that bracket an operation in the log, plus error
 * and status texts. Strings with {0}-style placeholders are composite format strings and need
 * matching arguments when they are formatted.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    /// <summary>
    /// A plain class holding only constants, so callers read each value through the type name and
    /// never need an instance.
    /// </summary>
    public class LoggerMessages
    {
        public const string PageLoadException = "Page_Load Exception";
        public const string UpdatePassphraseEnter = "UpdatePassphrase Enter";
        public const string UpdatePassphraseExit = "UpdatePassphrase Exit";
        public const string UpdatePassphrasePostEnter = "UpdatePassphrase POST Enter";
        public const string UpdatePassphrasePostExit = "UpdatePassphrase POST Exit";

        public const string StorageCenterIsCreated = "This StorageZones Controller is registered to a zone";
        public const string ErrPageAvailableOnlyInSecondary = "This page is only available in secondary Storage Zone Controllers.";
        public const string ErrSmtpAllowedOnlyInRZ = "SMTP can only be configured in Restricted Zones.";
        public const string UnableToGetConfiguration = "Failed to get StorageZones Controller configuration from Configuration Service website";
        public const string UnableToGetConfigurationFromPrimary = "Failed to get StorageZones Controller configuration from Primary zone controller";
        public const string UnableToReadStorageLocation = "Storage Location could not be read from registry";
        public const string UnableToGetConfigurationFromWebSite = "Failed to get StorageZones Controller configuration from meldarix website";
        public const string UnableToGetZoneName = "Zone name is empty";
        public const string StorageCenterNotConfigured = "SC Not Configured or Update Operation";
        public const string UpdateZoneListEnter = "UpdateZoneList Enter";
        /// <summary>
        /// {0} takes the zone count; with three zones, formatting gives "UpdateZoneList -
        /// ZoneList.Count==3".
        /// </summary>
        public const string UpdateZoneListCount = "UpdateZoneList - ZoneList.Count=={0}";
        public const string UpdateZoneListExit = "UpdateZoneList Exit";
        public const string PageLoadEnter = "Page_Load Enter.";
        public const string PageLoadExit = "Page_Load Exit.";
        public const string ConfigureProxyEnter = "Configure_Proxy Enter.";
        public const string ConfigureProxyExit = "Configure_Proxy Exit.";
        public const string SetErrorMessageEnter = "SetErrorMessage Enter";
        public const string SetErrorMessageExit = "SetErrorMessage Exit";
        /// <summary>
        /// Takes one format argument, which is placed inside the parentheses after
        /// ReadFromConfigFile.
        /// </summary>
        public const string ReadFromConfigFile = "StorageCenter.OnPremise::ReadFromConfigFile({0})";
        public const string ErrorOccured = "An error occurred";
        public const string SaveToConfigFileEnter = "StorageCenter.OnPremise::SaveToConfigFile Enter";
        public const string SaveToConfigFileExit = "StorageCenter.OnPremise::SaveToConfigFile Exit";
        /// <summary>
        /// Needs four format arguments, and the first two are joined by a colon. Passing fewer than
        /// four makes string.Format throw FormatException.
        /// </summary>
        public const string SetProxyWebConfigEnter = "SetProxyWebConfig Enter. {0}:{1}, {2}, {3}";
        public const string SetProxyWebConfigExit = "SetProxyWebConfig Exit.";
        public const string SetProxyWebConfigError = "SetProxyWebConfig error";
        public const string ConfigurationError = "Configuration files are invalid. Please check your configuration files.";
    }
}

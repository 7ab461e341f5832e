namespace MeldaRix.StorageCenter.Wopi.Constants
{
    /// <summary>
    /// Baked-in values used various places in the API.
    /// </summary>
    public static class ApiConstants
    {
        /// <summary>
        /// The ID used to identify the API's bot account with MeldaRix.  This corresponds to the per-tenant fid
        /// where the bot's account will be created.
        /// </summary>
        public const string BotId = "*wopi-onprem";

        /// <summary>
        /// The ID used to identify the bot account with the SendNotifications app.  The latter is a managed
        /// service which allows external WOPI clients to send notifications to MeldaRix users on save
        /// activities.
        /// </summary>
        public const string BotIdSendNotifications = "*wopi-onprem-sendnotifications";
    }
}

using System.Linq;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    /// <summary>
    /// Error codes to be returned in case of error from business logic. This will be used to create a notification redirection target on UI.
    /// For example, if error is due to Azure Credentials validation error, UI wont redirect to any other page after clicking next. 
    /// If error is due to SC Keys configuration error, UI will take the user to SC Keys screen after clicking next.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>
        /// None is the default, so a result that sets no code reports None.
        /// </summary>
        None,
        WindowsAzureCredentialsValidation,
        AmazonS3CredentialsValidation,
        ConnectorConfiguration,
        SCKeysConfiguration,
        ZoneCreation,
        JoinZone,
        /// <summary>
        /// Used when the zone is not yet configured, sending the UI to the admin page.
        /// </summary>
        NotConfigured,
        InvalidStorageCenterSecret,
        PassphraseWithoutPrimarySF

    }
}

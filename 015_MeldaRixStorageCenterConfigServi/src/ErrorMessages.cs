/*
 * User-facing error texts returned by the business logic; MinPassphraseRequirements states in
 * words the rule that Constants.PassphraseMinRequirementRegex enforces, so the two must change
 * together.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    public static class ErrorMessages
    {
        public const string MissedCredentials = "Required credentials are missing.";
        public const string FailedToSavePassphrase = "Failed to save the PassPhrase";
        public const string MinPassphraseRequirements = "Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.";
        public const string PassphraseMismatch = "The Passphrase you entered does not match the one configured for this zone. Try again.";
    }
}

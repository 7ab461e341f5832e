/*
 * Holds the passphrase-update page's strength pattern, its error message, and its headings and
 * mismatch text.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    public class UpdatePassphrase
    {
        public const string ErrMinPassphrase = "Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.";
        /// <summary>
        /// The lookaheads require a lowercase letter, an uppercase letter, a digit, and a non-word
        /// character or underscore. The class with {8,} then needs eight allowed characters from
        /// the start. "Abcdef1!" passes; "abcdef1!" fails because it has no uppercase letter.
        /// </summary>
        public const string PassphraseRegEx = "^(?=.*[a-z])(?=.*[A-Z])(?=.*\\d)(?=.*[\\W_])[A-Za-z\\d\\W_]{8,}";
        public const string UnableToGetConfiguration = "Failed to get StorageZones Controller configuration from Configuration Service website.";

        public const string UpdatePassActionHeader = "Update Passphrase";
        public const string UpdatePassphraseDescription = "The passphrase for this Zone has changed. Please enter the new passphrase:";
        public const string UpdatePassphraseTitle = "Update Passphrase";
        public const string UpdatePassphraseNoMatch = "Passphrase do not match.";
    }
}

/*
 * Texts and the validation pattern for the passphrase update action. PassphraseRegEx encodes the
 * rule that ErrMinPassphrase states, next to titles, a prompt, a mismatch message and a
 * configuration failure text.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    public class UpdatePassphrase
    {
        public const string ErrMinPassphrase = "Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.";

        /// <summary>
        /// Four lookaheads each require a lower-case letter, an upper-case letter, a digit, and a
        /// non-word character or underscore, and {8,} sets the minimum length. For example,
        /// "Secret1!" passes, while "secret1!" fails the upper-case check.
        /// </summary>
        public const string PassphraseRegEx = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}";

        public const string UnableToGetConfiguration = "Failed to get StorageZones Controller configuration from Configuration Service website.";

        public const string UpdatePassActionHeader = "Update Passphrase";

        public const string UpdatePassphraseDescription = "The passphrase for this Zone has changed. Please enter the new passphrase:";
        public const string UpdatePassphraseTitle = "Update Passphrase";

        public const string UpdatePassphraseNoMatch = "Passphrase do not match.";
    }
}

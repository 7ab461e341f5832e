/*
 * Checks a passphrase against the minimum-requirement pattern; null or empty input is rejected
 * first, because Regex.IsMatch throws on null.
 */
using System.Text.RegularExpressions;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    public class ConfigServiceUtility : IConfigServiceUtility
    {
        public bool ValidatePassphraseForMinRequirement(string passphrase)
        {
            return !string.IsNullOrEmpty(passphrase) && Regex.IsMatch(passphrase, Constants.PassphraseMinRequirementRegex);
        }
    }
}

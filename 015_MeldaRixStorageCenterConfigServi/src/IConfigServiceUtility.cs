/*
 * Contract for checking a passphrase against the minimum strength requirement.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    public interface IConfigServiceUtility
    {
        bool ValidatePassphraseForMinRequirement(string passphrase);
    }
}

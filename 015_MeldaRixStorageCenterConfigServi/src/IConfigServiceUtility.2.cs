/*
 * Checks a passphrase against minimum strength rules; UpdatePassphraseService calls it before any
 * server call.
 */
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    public interface IConfigServiceUtility
    {
        bool ValidatePassphraseForMinRequirement(string passphrase);
    }
}

/*
 * Contract implemented by UpdatePassphraseService: the primary-server check, validation of a new
 * passphrase, and saving it.
 */
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface IUpdatePassphraseService
    {
        bool IsPrimaryConfigServer();

        BaseActionResult CheckNewPassphrase(string passphrase);

        BaseActionResult SavePassphraseToRegistry(string passphrase);
    }
}

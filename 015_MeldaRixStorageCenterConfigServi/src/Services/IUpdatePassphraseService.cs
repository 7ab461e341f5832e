/*
 * Contract for changing the passphrase: checking the server role, validating a new passphrase and
 * storing it.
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

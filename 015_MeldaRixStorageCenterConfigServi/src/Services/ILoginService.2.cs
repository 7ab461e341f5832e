/*
 * Contract for looking up the configured service URL and for logging in with an account URL, email
 * and password, which returns a string.
 */
using MeldaRix.Libraries.StorageCenter.Enum;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface ILoginService
    {
        string GetMeldaRixUrl();

        string Login(string sfAccountUrlInput, string emailInput, string passwordInput);
    }
}

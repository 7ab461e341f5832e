/*
 * Contract for the service URL and for a login that takes an account URL, an email and a password.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface ILoginService
    {
        string GetMeldaRixUrl();
        string Login(string sfAccountUrlInput, string emailInput,string passwordInput);
    }
}

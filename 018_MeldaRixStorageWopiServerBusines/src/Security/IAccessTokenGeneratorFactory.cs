/*
 * Contract for creating token generators; Create takes no arguments.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public interface IAccessTokenGeneratorFactory
    {
        IAccessTokenGenerator Create();
    }
}

/*
 * Declares one asynchronous entry point, StartEncryptionServiceAsync, that takes no arguments and
 * returns no value.
 */
using System.Threading.Tasks;

namespace EncryptionService.Services
{
    public interface IEvaluateEncryptionSettings
    {
        Task StartEncryptionServiceAsync();
    }
}

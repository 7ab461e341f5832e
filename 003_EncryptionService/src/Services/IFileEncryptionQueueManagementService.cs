/*
 * Declares an asynchronous enqueue operation that takes no arguments and returns its result as an
 * EncryptionStatus.
 */
using System.Threading.Tasks;
using EncryptionService.Constants.Enums;

namespace EncryptionService.Services
{
    public interface IFileEncryptionQueueManagementService
    {
        Task<EncryptionStatus> EnqueueItemsAsync();
    }
}

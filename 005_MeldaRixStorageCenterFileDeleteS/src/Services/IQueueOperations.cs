/*
 * Declares a contract that adds an entry to a delete queue and returns a bool.
 */
namespace MeldaRix.StorageCenter.FileDeleteService.Services;

public interface IQueueOperations
{
    bool AddItemToDeleteQueue(long insertDate, string primaryStorageBasePath, string relativePath);
}

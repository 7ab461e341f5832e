/*
 * Contract for items inside a queue, addressed by queue id and item id. Reads, creates and updates
 * are asynchronous, while delete and count are synchronous. Updates pass lock server, lock
 * timestamp and version values along with the data.
 */
using MeldaRix.Libraries.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices
{
    public interface IQueueItemService
    {
        Task<MeldaRixApiV1QItem> GetAsync(string queueId, string itemId);
        Task<List<MeldaRixApiV1QItem>> GetItemsAsync(string queueId, string searchPattern, int topNumber = 0);
        Task<bool> CreateAsync(string queueItemData, string queueId, string itemId);
        Task<bool> UpdateAsync(string queueItemData, string queueId, string itemId, string itemLockServerID, string itemLockTimeStamp, string itemVersion);
        bool Delete(string queueId, string itemId);
        int GetItemsCount(string queueId);
    }
}

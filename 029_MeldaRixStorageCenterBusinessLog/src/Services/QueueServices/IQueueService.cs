/*
 * Contract for managing queues by id through list, fetch, create, update and delete, all
 * asynchronous; create and update return a list of queues, not the single queue that changed.
 */
using System.Collections.Generic;
using MeldaRix.Libraries.Common.Models;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices
{
    public interface IQueueService
    {
        Task<List<MeldaRixApiV1Queue>> GetListAsync();
        Task<MeldaRixApiV1Queue> GetByIdAsync(string id);
        Task<List<MeldaRixApiV1Queue>> CreateAsync(string id, string name, string operation);
        Task<List<MeldaRixApiV1Queue>> UpdateAsync(string id, string name, string operation);
        Task<bool> DeleteAsync(string id);
    }
}

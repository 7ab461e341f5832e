/*
 * Copy operations keyed by batch id: get status text, cancel with an int result, and add a file
 * item together with its queue data.
 */
using MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.CopyServices
{
    public interface ICopyService
    {
        string GetOperationStatus(string batchId);
        int CancelOperation(string batchId);
        int AddItemToQueue(string fileId, string batchId, SFQItemBlobData itemBlobData);
    }
}

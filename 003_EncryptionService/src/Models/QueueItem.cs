using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace EncryptionService.Models
{
    /// <summary>
    /// An encryption queue item as read from the queue service.
    /// </summary>
    public class QueueItem
    {
        public QueueItem(SFQItem item)
        {
            Item = item;
        }

        public SFQItem Item { get; }
    }
}

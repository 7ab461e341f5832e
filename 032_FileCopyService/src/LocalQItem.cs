/*
 * Pairs an SFQItem with a toBeRemoved flag, both set together through the constructor.
 */
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace FileCopyService
{
    struct LocalQItem
    {
        public SFQItem item;
        public bool toBeRemoved;

        public LocalQItem(SFQItem i, bool v)
        {
            this.item = i;
            this.toBeRemoved = v;
        }
    }
}

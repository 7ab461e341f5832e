/*
 * Wraps an SFQItem with a flag saying whether it is to be removed; the constructor sets both.
 */
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService.Models
{
	public class UploadQItem
	{
		public UploadQItem(SFQItem item, bool removed)
		{
			this.Item = item;
			this.ToBeRemoved = removed;
		}

		public SFQItem Item { get; set; }
		public bool ToBeRemoved { get; set; }
	}
}

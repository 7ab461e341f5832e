/*
 * Lists the outcomes of an upload attempt, numbered by declaration order from 0 (NoError) to 6
 * (Unknown).
 */
namespace MeldaRix.StorageCenter.CloudStorageUploaderService
{
	public enum UploadError
	{
		NoError , //0
		FailedToLockItem ,  //1
		FailedToGetLockedItem , // 2
		FailedToGetFile , // 3
		FailedUploadProcess , // 4
		FailedSave , // 5
		Unknown // 6
	}
}

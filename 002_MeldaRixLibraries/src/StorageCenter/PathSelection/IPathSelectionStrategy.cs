/*
 * Declares building a storage path from account and file name, optionally under a bucket, and a
 * key from cell and file name.
 */
namespace MeldaRix.Libraries.StorageCenter.PathSelection
{
    internal interface IPathSelectionStrategy
    {
        string MakeFilePath(string accountId, string fileName);

        string MakeFilePath(string bucket, string accountId, string fileName);

        string GetKeyFromCellAndFileName(string cellName, string fileName);
    }
}

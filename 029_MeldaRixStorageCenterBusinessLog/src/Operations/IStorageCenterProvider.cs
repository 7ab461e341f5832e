using System.Collections.Generic;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Model;

namespace MeldaRix.StorageCenter.BusinessLogic.Operations
{
    public interface IStorageCenterProvider
    {
        long CopyToLocalFileFromUrl(List<string> storagePaths, string url, string localFile, IStatusUpdater statusUpdater);
        long CopyToLocalFile(string basePath, string filePath, string localFile, IStatusUpdater statusUpdater);

        /// <summary>
        /// Copies file to a temp location
        /// </summary>
        /// <param name="storagePaths">List of storage paths to copy from.  They will be checked <b>in the given order</b> for a file matching the query parameters</param>
        /// <param name="filePath">The path of the file to copy</param>
        /// <param name="localFile">The local file path to copy to</param>
        /// <param name="statusUpdater">object to update operation status</param>
        /// <returns>The total size of the file</returns>
        long CopyToLocalFile(List<string> storagePaths, string filePath, string localFile, IStatusUpdater statusUpdater);

        /// <summary>
        /// Returns a list because a file may be cached as several chunks.
        /// </summary>
        List<CachedFile> CopyToLocalCache(List<string> basePaths, string filePath, bool logToDailyStats, IStatusUpdater statusUpdater);

        List<CachedFile> FindFileInCache(string basePath, string filePath);

        List<CachedFile> FindFileInCache(string basePath, string filePath, bool checkFileSize);

        /// <summary>
        /// Finds a cached file in the list of storage paths
        /// </summary>
        /// <param name="storagePaths">List of storage paths to search in -- they will be searched <b>in the given order</b></param>
        /// <param name="filePath">The relative path of the file to search for.  Should exclude the base path</param>
        List<CachedFile> FindFileInCache(List<string> storagePaths, string filePath);

        List<CachedFile> FindFileInCache(List<string> storagePaths, string filePath, bool checkFileSize);

        long MoveLocalFileToCache(string localFile, string basePath, string filePath);
        /// <summary>
        /// filePath is passed by ref, so the provider may rewrite the stored path; the MD5 is
        /// returned through the out parameter.
        /// </summary>
        long CopyFromLocalFile(string localFile, string basePath, ref string filePath, out string fileMD5);
    }
}

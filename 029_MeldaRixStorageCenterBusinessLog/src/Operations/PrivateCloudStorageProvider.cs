/*
 * Copies files between local paths, a local disk cache and cloud storage, and can keep the cached
 * copies encrypted. Reads look in the cache first. Objects that are missing are fetched from the
 * cloud into the cache under a per-key lock, then copied or decrypted to the caller's file, and
 * multi-part files are rebuilt from their parts. Writes split large files, encrypt each piece into
 * the cache while hashing the source with MD5, or move a finished file straight into the cache.
 * Public entry points wrap a single-attempt helper in a retry loop or walk a list of storage
 * paths. The cache and deferred-upload settings are read from Configuration once, lazily, into
 * static fields that all instances share.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.Libraries.StorageInterfaces.Model;
using MeldaRix.Libraries.SystemIOUtils;
using MeldaRix.StorageCenter.BusinessLogic.Exceptions;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using StorageCenter.EncryptionLibrary;
using StorageCenter.EncryptionLibrary.Extensions;
using StorageCenter.Libraries;
using Encryption = StorageCenter.Libraries.Encryption;
using SplitFileName = MeldaRix.Libraries.StorageCenter.SplitFile.SplitFileName;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace MeldaRix.StorageCenter.BusinessLogic.Operations
{
    public class PrivateCloudStorageProvider : IStorageCenterProvider
    {
        #region Class variables
        /// <summary>
        /// These flags are set on first access and kept for the life of the process, so every
        /// instance shares the result and a later configuration change is not picked up.
        /// </summary>
        private static bool checkedForLocalCache;
        private static bool useLocalCache;
        private static string localCacheDir;
        /// <summary>
        /// A single static logger serves every instance, including the static cache helpers below.
        /// </summary>
        private static readonly ILogger<PrivateCloudStorageProvider> _logger = new SzcLogger<PrivateCloudStorageProvider>();
        // this is a local cache 
        public static bool UseLocalCache
        {
            get
            {
                // The first read of the property triggers the one-time configuration check; later
                // reads return the stored flag without touching Configuration again.
                if (!checkedForLocalCache)
                {
                    CheckForLocalCache();
                }
                return useLocalCache;
            }
        }

        private static bool checkedForDeferredUploads;
        private static bool useDeferredUploads;
        /// <summary>
        /// Deferred uploads need both their own directory setting and an active local cache,
        /// because deferred writes go through CopyToCacheAndDeferredUploadDir, which writes into
        /// the cache.
        /// </summary>
        public static bool UseDeferredUploads
        {
            get
            {
                if (!checkedForDeferredUploads)
                {
                    CheckForDeferredUploads();
                }

                // If the local cache is off, this returns false even when a deferred directory is
                // configured.
                return useDeferredUploads && UseLocalCache;
            }

        }
        /// <summary>
        /// Callers that build cache paths go through this property so the directory is loaded
        /// before first use, even if UseLocalCache was never read.
        /// </summary>
        private static string LocalCacheDir
        {
            get
            {
                if (!checkedForLocalCache)
                {
                    CheckForLocalCache();
                }
                return localCacheDir;
            }
        }
        private static void CheckForLocalCache()
        {
            localCacheDir = Configuration.S3CacheDir;
            // A directory string of two characters or fewer leaves the cache off. A
            // three-character root such as "D:\" is the shortest value accepted.
            useLocalCache = (localCacheDir.Length >= 3);
            checkedForLocalCache = true;
        }

        private static void CheckForDeferredUploads()
        {
            // The comparison here is strictly greater than three, so a three-character directory
            // enables the cache but not deferred uploads.
            useDeferredUploads = (Configuration.DeferredS3UploadDir.Length > 3);
            checkedForDeferredUploads = true;
        }

        // S3 REQUIREMENT
        private string GetBucketName(string basePath)
        {
            // The configured base portion is removed from the path, and trailing forward or back
            // slashes are trimmed, so "base\bucket\" and "base/bucket" give the same bucket name.
            return SFPathUtils.StripBasePath(basePath).TrimEnd('/', '\\');
        }

        private string GetItemFilename(string filePath)
        {
            // The extension is dropped first. For example, "x_ch_y_report.dat" becomes
            // "x_ch_y_report", which contains "ch_" and splits into four fields, so "report" is
            // the name used.
            filePath = Path.GetFileNameWithoutExtension(filePath);
            // Names containing "ch_" that have at least four fields are split on '_' and the
            // fourth field is used.
            if (filePath.ToLower().IndexOf("ch_", System.StringComparison.Ordinal) > -1 && filePath.Split('_').Length > 3)
                filePath = filePath.Split('_')[3];
            // A name with no backslash is returned as is; otherwise the last segment is taken
            // using the storage path rules.
            if (filePath.IndexOf('\\') == -1)
            {
                return filePath;
            }
            return SFPathUtils.GetFileNameFromSFPath(filePath);
        }
        #endregion

        #region Copy cloud file to local file
        /// <summary>
        /// The retry loops index this array by the number of retries left. With three tries, the
        /// waits are retryDelay[2] = 250 ms after the first failure and retryDelay[1] = 1000 ms
        /// after the second.
        /// </summary>
        private readonly int[] retryDelay = new[] { 2500, 1000, 250, 0 };

        /// <summary>
        /// Stateless helpers shared by every instance for file deletes, directory creation and file
        /// splitting.
        /// </summary>
        private static readonly IFileUtils _fileUtility = new FileUtils();
        private static readonly IDirectoryUtils _directoryUtils = new DirectoryUtils();
        private static readonly ISplitFileUtility _splitFileUtility = new SplitFileUtility();

        // Used by V3 download and other tasks (replacing CopyToLocalFileFromUrl for vnext)
        public long CopyToLocalFile(string basePath, string filePath, string localFile, IStatusUpdater statusUpdater)
        {
            // -1 means "no result yet". The loop repeats until an attempt returns something else
            // or the third failure is rethrown.
            long ret = -1;
            int retries = 3;
            bool logResolved = false;
            do
            {
                try
                {
                    ret = CopyToLocalFileOnce(basePath, filePath, localFile, statusUpdater);
                    // A -1 from the single attempt means the copy from cache failed and was
                    // already logged. Raising here sends that case through the same retry path as
                    // any other exception.
                    if (ret == -1)
                    {
                        throw new StorageProviderException($"Copy from cache did not complete for {basePath}\\{filePath}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "CopyToLocalFile - Failed copying {LocalFile} to {BasePath}\\{FilePath}", localFile, basePath, filePath);
                    retries--;
                    if (retries == 0)
                    {
                        throw;
                    }
                    else if (retries == 2 && filePath.ToLower().IndexOf(".encrypt", System.StringComparison.Ordinal) != -1)
                    {
                        if (filePath.ToLower().EndsWith(".encrypt2"))
                        {
                            _logger.LogError("CopyToLocalFile - Will retry without .encrypt2");
                            filePath = filePath.Substring(0, filePath.Length - 9);
                        }
                        else if (filePath.ToLower().EndsWith(".encrypt"))
                        {
                            _logger.LogError("CopyToLocalFile - Will retry without .encrypt");
                            filePath = filePath.Substring(0, filePath.Length - 8);
                        }
                        else
                        {
                            _logger.LogError("CopyToLocalFile - Will retry (how is this file encrypted??)");
                        }
                    }
                    else
                    {
                        _logger.LogError("CopyToLocalFile - Will retry");
                    }
                    Thread.Sleep(100);
                    // Once any attempt has failed, a later success is logged as resolved.
                    logResolved = true;
                }
            } while (ret == -1);

            if (logResolved)
            {
                _logger.LogInformation("CopyToLocalFile - RESOLVED for {LocalFile}", localFile);
            }
            return ret;
        }

        private long CopyToLocalFileOnce(string basePath, string filePath, string localFile, IStatusUpdater sendUpdates)
        {
            string bucketName = GetBucketName(basePath);
            // Cache keys use forward slashes, so Windows-style separators in the item path are
            // converted before the key is built or checked for parts.
            string keyName = filePath.Replace('\\', '/');

            if (!SplitFileName.IsMultiPartFilename(keyName))
            {
                // A single-part file is one key, reported as part 0 of 1 for progress.
                return CopyToLocalFileOnceByKey(bucketName, keyName, localFile, sendUpdates, 0, 1);
            }
            // Each part is downloaded from the cache to a short temporary name derived from the
            // target file. The parts go in order so that progress and reconstruction both follow
            // part sequence.
            string[] parts = SplitFileName.GetMultiPartFilePaths(keyName);
            ArrayList tempFiles = new ArrayList();
            int partNum = 0;
            foreach (string part in parts)
            {
                string tempFile = SplitFileName.GetShortName(part, localFile);
                _logger.LogInformation("Multipart download {Bucket}/{Part} to {ShortName}", bucketName, part, tempFile);
                CopyToLocalFileOnceByKey(bucketName, part, tempFile, sendUpdates, partNum, parts.Length);
                tempFiles.Add(tempFile);
                partNum++;
            }
            // The temporary parts are joined into the target file and then deleted. The returned
            // size is that of the rebuilt file, not the sum of the part results.
            SplitFile.Reconstruct((string[])tempFiles.ToArray(typeof(string)), localFile);
            foreach (string file in tempFiles)
            {
                System.IO.File.Delete(file);
            }
            return new FileInfo(localFile).Length;
        }

        private long CopyToLocalFileOnceByKey(string bucket, string key, string localFile, IStatusUpdater sendUpdates, int partsDone, int partsTotal)
        {
            // This provider serves reads only from the local cache; with no cache directory
            // configured, the call is unsupported.
            if (!UseLocalCache)
            {
                throw new NotImplementedException();
            }

            long size = 0L;
            CachedFile cachedFile = GetCachedFile(bucket, key);
            // A key that is not in the cache returns 0 rather than -1, so the caller treats it as
            // finished instead of retrying.
            if (cachedFile == null)
            {
                return size;
            }
            // CopyFromLocalCache returns -1 on any failure; only non-negative results are counted
            // as cache hits.
            size = CopyFromLocalCache(cachedFile, localFile, sendUpdates, partsDone, partsTotal);
            if (size >= 0)
            {
                try
                {
                    // Copies whose local file name contains "sc2sc" (in any case) are left out of
                    // the daily cache-hit statistics.
                    if (localFile.ToLower().IndexOf("sc2sc", System.StringComparison.Ordinal) == -1)
                    {
                        DailyStats s = new DailyStats(DateTime.Today);
                        s.RecordS3CacheHit(1, size);
                        s.Save();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Exception thrown.");
                }
            }
            return size;
        }

        public long CopyToLocalFileFromUrl(List<string> storagePaths, string url, string localFile, IStatusUpdater statusUpdater)
        {
            int retries = 3;
            long ret = -1;
            bool logResolved = false;
            bool retry = false;
            // The list must hold at least one entry; an empty list throws before any attempt is
            // made.
            string currentStoragePath = storagePaths[0];

            do
            {
                try
                {
                    // With one path, a single download is tried and any exception goes straight to
                    // the outer retry handler.
                    if (storagePaths.Count == 1)
                    {
                        ret = CopyToLocalFileFromUrlOnce(url, localFile, statusUpdater);
                        retry = false;
                    }
                    else
                    {
                        Exception lastException = null;

                        // this is over storagenodes
                        foreach (var storagePath in storagePaths.Where(storagePath => !string.IsNullOrEmpty(storagePath)))
                        {
                            currentStoragePath = storagePath;

                            try
                            {
                                ret = CopyToLocalFileFromUrlOnce(url, localFile, statusUpdater);
                                lastException = null;
                                retry = false;
                                break;
                            }
                            catch (Exception ex)
                            {
                                logResolved = true;
                                lastException = ex;
                                _logger.LogError(ex, "CopyToLocalFileFromUrl - Failed copying {LocalFile} to {CurrentStoragePath}\\{Url}", localFile, currentStoragePath, url);
                            }

                            _logger.LogError("Trying next available path.");
                        }

                        // This marks the path that finally succeeded after earlier paths failed.
                        // If all paths failed, it names the last path tried.
                        if (logResolved)
                        {
                            _logger.LogInformation("CopyToLocalFileFromUrl - RESOLVED for {LocalFile}, found at {CurrentStoragePath}\\{Url}", localFile, currentStoragePath, url);
                        }

                        if (lastException != null)
                        {
                            // Rethrowing the last path's error turns a full failed pass over the
                            // paths into one failure of the outer loop, so up to three passes are
                            // made in total.
                            throw lastException;
                        }
                    }
                }
                catch (Exception ex)
                {
                    {
                        StringBuilder paths = new StringBuilder();
                        // All configured paths are joined with commas so the error log shows every
                        // location that was tried.
                        storagePaths.ForEach(p => paths.Append(p).Append(","));
                        _logger.LogError(ex, "CopyToLocalFileFromUrl - Failed copying {LocalFile} to {Paths}\\{Url}", localFile, paths, url);
                    }
                    retries--;
                    if (retries == 0)
                    {
                        throw;
                    }
                    _logger.LogError("CopyToLocalFileFromUrl - Will retry");
                    Thread.Sleep(100);
                    logResolved = true;
                    retry = true;
                }
            } while (retry == true);

            if (logResolved)
            {
                _logger.LogInformation("CopyToLocalFileFromUrl - RESOLVED for {LocalFile}", localFile);
            }
            return ret;
        }
        private long CopyToLocalFileFromUrlOnce(string url, string localFile, IStatusUpdater statusUpdater)
        {
            long size = 0L;
            // The URL scheme picks the concrete WebRequest type. When a proxy is configured, it
            // replaces the default proxy before the request is sent.
            WebRequest request = WebRequest.Create(url);

            // add proxy support
            if (OnPremise.IsProxyConfigured())
            {
                request.Proxy = OnPremise.GetProxyObject();
            }

            using (WebResponse response = request.GetResponse())
            {
                // The server's Content-Length is used both as the progress total and as the
                // expected size checked after the download.
                long total = response.ContentLength;
                DateTime lastUpdate = DateTime.MinValue;
                try
                {
                    using (Stream s = response.GetResponseStream())
                    {
                        using (FileStream fs = new FileStream(localFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        {
                            byte[] buffer = new byte[65536];
                            int bytesRead = 0;
                            do
                            {
                                bytesRead = s.Read(buffer, 0, 65536);
                                if (bytesRead > 0)
                                {
                                    fs.Write(buffer, 0, bytesRead);
                                    size += bytesRead;
                                    if (statusUpdater != null)
                                    {
                                        // Progress is sent for the first chunk and then at most
                                        // once every 500 ms, so large files do not flood the
                                        // updater.
                                        if ((lastUpdate == DateTime.MinValue) || (DateTime.Now.Subtract(lastUpdate) > new TimeSpan(0, 0, 0, 0, 500)))
                                        {
                                            statusUpdater.Update(size, total);
                                            lastUpdate = DateTime.Now;
                                        }
                                    }
                                }
                            } while (bytesRead > 0);
                        }
                    }
                }
                catch (Exception)
                {
                    // A partly written file is removed before the error propagates, so a failed
                    // download leaves no truncated output behind.
                    System.IO.File.Delete(localFile);
                    throw;
                }
                // A short or long body is treated as a failure even though the stream ended
                // without error. The finished file is not deleted in this case.
                if (size != total)
                {
                    throw new FileSizeMismatchException(localFile, total, size);
                }
                if (statusUpdater != null)
                {
                    // A final update is always sent on success, so the updater ends at size equals
                    // total even if the last throttled update was skipped.
                    statusUpdater.Update(size, total);
                }
            }
            return size;
        }

        // used by GR storage L1 cache population tasks:
        //    - byurl=SISparseMirroringJob
        public long CopyToLocalFile(List<string> storagePaths, string filePath, string localFile, IStatusUpdater statusUpdater)
        {
            // Every storage path is checked in the cache first. The cloud is contacted only when
            // no path has a complete cached copy.
            var cachedFiles = FindFileInCache(storagePaths, filePath);
            if (cachedFiles.Count == 0)
            {
                cachedFiles = CopyToLocalCache(storagePaths, filePath, logToDailyStats: true, statusUpdater: statusUpdater);
            }
            if (cachedFiles.Count == 1)
            {
                // A single cached entry is copied or decrypted directly; this path returns -1 if
                // that copy fails.
                return CopyFromLocalCache(cachedFiles.First(), localFile, statusUpdater, 0, 1);
            }
            else
            {
                // Several entries mean a multi-part file, which is rebuilt from the cached parts
                // in the order they were found.
                return (long)SplitFile.Reconstruct(cachedFiles, localFile, statusUpdater);
            }
        }

        // fetch the file from the cloud and cache it locally, then return the cached file entries
        public List<CachedFile> CopyToLocalCache(List<string> basePaths, string filePath, bool logToDailyStats, IStatusUpdater statusUpdater)
        {
            List<CachedFile> cachedFiles = new List<CachedFile>();

            int retries = 3;
            bool logResolved = false;
            bool retry = false;

            // The first entry seeds the path used in the single-path case; an empty list throws
            // here.
            string currentStoragePath = basePaths[0];

            do
            {
                try
                {
                    if (basePaths.Count == 1)
                    {
                        cachedFiles = CopyToLocalCacheOnce(currentStoragePath, filePath, logToDailyStats, statusUpdater);
                        retry = false;
                    }
                    else
                    {
                        Exception lastException = null;

                        // this is over storagenodes
                        foreach (var storagePath in basePaths.Where(storagePath => !string.IsNullOrEmpty(storagePath)))
                        {
                            currentStoragePath = storagePath;

                            try
                            {
                                cachedFiles = CopyToLocalCacheOnce(currentStoragePath, filePath, logToDailyStats, statusUpdater);
                                lastException = null;
                                retry = false;
                                break;
                            }
                            catch (Exception ex)
                            {
                                logResolved = true;
                                lastException = ex;
                                _logger.LogError(ex, "CopyToLocalCache - Failed copy file to {CurrentStoragePath}\\{FilePath}", currentStoragePath, filePath);
                            }

                            _logger.LogError("Trying next available path.");
                        }

                        if (logResolved)
                        {
                            _logger.LogInformation("CopyToLocalCache - RESOLVED, found at {CurrentStoragePath}\\{FilePath}", currentStoragePath, filePath);
                        }

                        if (lastException != null)
                        {
                            // Rethrowing after all paths fail lets the outer catch count one retry
                            // and possibly strip an encryption suffix.
                            throw lastException;
                        }
                    }
                }
                catch (Exception ex)
                {
                    {
                        StringBuilder paths = new StringBuilder();
                        basePaths.ForEach(p => paths.Append(p).Append(","));
                        _logger.LogError(ex, "CopyToLocalCache - Failed copying file to {Paths}\\{FilePath}", paths, filePath);
                    }
                    retries--;
                    if (retries == 0)
                    {
                        throw;
                    }
                    else if (retries == 2 && filePath.ToLower().IndexOf(".encrypt", System.StringComparison.Ordinal) != -1)
                    {
                        if (filePath.ToLower().EndsWith(".encrypt2"))
                        {
                            _logger.LogError("CopyToLocalCache - Will retry without .encrypt2");
                            filePath = filePath.Substring(0, filePath.Length - 9);
                        }
                        else if (filePath.ToLower().EndsWith(".encrypt"))
                        {
                            _logger.LogError("CopyToLocalCache - Will retry without .encrypt");
                            filePath = filePath.Substring(0, filePath.Length - 8);
                        }
                        else
                        {
                            _logger.LogError("CopyToLocalCache - Will retry (how is this file encrypted??)");
                        }
                    }
                    else
                    {
                        _logger.LogError("CopyToLocalCache - Will retry");
                    }
                    Thread.Sleep(100);
                    logResolved = true;
                    retry = true;
                }
            } while (retry == true);

            if (logResolved)
            {
                _logger.LogInformation("CopyToLocalCache - RESOLVED for {FilePath}", filePath);
            }

            return cachedFiles;
        }

        public List<CachedFile> FindFileInCache(string basePath, string filePath)
        {
            return FindFileInCache(basePath, filePath, false);
        }

        /// <summary>
        /// For a multi-part name, each part key is looked up under the same bucket.
        /// </summary>
        public List<CachedFile> FindFileInCache(string basePath, string filePath, bool checkFileSize)
        {
            string bucketName = GetBucketName(basePath);
            string keyName = filePath.Replace('\\', '/');
            List<CachedFile> cachedFiles = new List<CachedFile>();

            if (SplitFileName.IsMultiPartFilename(keyName))
            {
                string[] parts = SplitFileName.GetMultiPartFilePaths(keyName);
                foreach (string part in parts)
                {
                    var cachedFile = GetCachedFile(bucketName, part, checkFileSize);
                    if (cachedFile != null)
                    {
                        cachedFiles.Add(cachedFile);
                    }
                }

                // A partial set of parts is reported as not cached at all, so callers fetch the
                // whole file rather than rebuild from an incomplete set.
                if (parts.Length != cachedFiles.Count)
                {
                    return new List<CachedFile>();
                }
            }
            else
            {
                var cachedFile = GetCachedFile(bucketName, keyName, checkFileSize);
                if (cachedFile != null)
                {
                    cachedFiles.Add(cachedFile);
                }
            }

            return cachedFiles;
        }

        public List<CachedFile> FindFileInCache(List<string> storagePaths, string filePath)
        {
            return FindFileInCache(storagePaths, filePath, false);
        }

        public List<CachedFile> FindFileInCache(List<string> storagePaths, string filePath, bool checkFileSize)
        {
            List<CachedFile> cachedFiles = new List<CachedFile>();
            string keyName = filePath.Replace('\\', '/');

            // Null and empty paths are skipped. The result comes from the first path that has any
            // entries; if none do, the empty list from the last lookup is returned.
            foreach (var storagePath in storagePaths.Where(storagePath => !string.IsNullOrEmpty(storagePath)))
            {
                cachedFiles = this.FindFileInCache(storagePath, keyName, checkFileSize);
                if (cachedFiles.Count > 0)
                {
                    return cachedFiles;
                }
            }

            return cachedFiles;
        }

        /// <summary>
        /// The same bucket and key rules as the read path are used, so the cache entries written
        /// here are the ones FindFileInCache later finds.
        /// </summary>
        private List<CachedFile> CopyToLocalCacheOnce(string basePath, string filePath, bool logToDailyStats, IStatusUpdater sendUpdates)
        {
            string bucketName = GetBucketName(basePath);
            string keyName = filePath.Replace('\\', '/');
            List<CachedFile> cachedFiles = new List<CachedFile>();

            if (SplitFileName.IsMultiPartFilename(keyName))
            {
                string[] parts = SplitFileName.GetMultiPartFilePaths(keyName);
                int partNumber = 0;
                foreach (string part in parts)
                {
                    // Parts are fetched one after another, each passing its index and the part
                    // count, so progress grows across the whole file rather than restarting per
                    // part.
                    cachedFiles.Add(GetFileFromLocalS3Cache(bucketName, part, logToDailyStats, sendUpdates, partNumber, parts.Length));
                    partNumber++;
                }
            }
            else
            {
                cachedFiles.Add(GetFileFromLocalS3Cache(bucketName, keyName, logToDailyStats, sendUpdates, 0, 1));
            }
            return cachedFiles;
        }

        private static CachedFile GetFileFromLocalS3Cache(string bucket, string key, bool logToDailyStats, IStatusUpdater sendUpdates, int partsDone, int partsTotal)
        {
            // see: 409073 - Storagenode 500 error per url
            //   there are times when the same file is requested simultaneously
            //   naively downloading the file from cloud storage 2x introduces a race condition on the below GetCachedFile() that ultimately manifests as 500 error for the client
            //   the remaining issue with this current approach is the limitation of KeyLevelSafeCache (only supports `read` operations)
            //    ie. a better approach if we need to support other status codes, would be tracking the request in KeyLevelSafeCache from start to finish (meaning to also include the transfer to client in that span)
            lock (KeyLevelSafeCache.ObtainLockerFor(key))
            {
                // The cache is checked again inside the lock, so a second request for the same key
                // waits and then finds the file the first request saved, instead of downloading it
                // again.
                var cachedFile = GetCachedFile(bucket, key, checkFileSize: true);
                if (cachedFile == null)
                {
                    // When cloud storage is turned off, a cache miss is final and becomes an error
                    // rather than a download.
                    if (OnPremise.IsCloudStorageEnabled())
                    {
                        cachedFile = SaveCloudFileToLocalCache(bucket, key, logToDailyStats, sendUpdates, partsDone, partsTotal);
                    }
                    else
                    {
                        throw new StorageProviderException($"Expected file not found in storage location - bucket {bucket}, key {key}");
                    }
                }

                // The locker entry is released before returning, so the next request for this key
                // starts with a fresh lock object.
                KeyLevelSafeCache.RemoveLockerFor(key);
                return cachedFile;
            }
        }

        private static CachedFile SaveCloudFileToLocalCache(string bucket, string key, bool logToDailyStats, IStatusUpdater sendUpdates, int partsDone, int partsTotal)
        {
            long size = 0L;
            // The helper also reports which encrypted extension the cloud object had, so the cache
            // file gets the same suffix and is later found by GetCachedFileHelper.
            Stream cloudStream = GetCloudDownloadStream(bucket, key, out string cloudEncryptionExt);
            long cloudLength = cloudStream.Length;
            // Earlier parts are counted at 536870912 bytes each for progress. For part index 1 of
            // 3 with a 100-byte cloud object, the total is 100 + 2×536870912 and updates start at
            // an offset of 536870912.
            long totalSize = cloudLength + (536870912L * (partsTotal - 1));
            long updateOffset = 536870912L * partsDone;
            DateTime lastUpdate = DateTime.MinValue;
            string cacheFilename = LocalCacheFilename(bucket, key);
            string dir = Path.GetDirectoryName(cacheFilename);
            // The directory is taken before the extension is appended; the suffix only changes the
            // file name within the same folder.
            cacheFilename += cloudEncryptionExt;
            try
            {
                // dispose of raw cloud stream when finished
                using (cloudStream)
                {
                    _directoryUtils.CreateDirectoryIfNotExists(dir);
                    using (var fs = new FileStream(cacheFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        int bytesRead = 0;
                        do
                        {
                            bytesRead = cloudStream.Read(buffer, 0, 65536);
                            if (bytesRead > 0)
                            {
                                fs.Write(buffer, 0, bytesRead);
                                size += bytesRead;
                                if (sendUpdates != null)
                                {
                                    if ((lastUpdate == DateTime.MinValue) || (DateTime.Now.Subtract(lastUpdate) > new TimeSpan(0, 0, 0, 0, 500)))
                                    {
                                        sendUpdates.Update(size + updateOffset, totalSize);
                                        lastUpdate = DateTime.Now;
                                    }
                                }
                            }
                        } while (bytesRead > 0);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while streaming deletes the partial cache file, so GetCachedFile
                // will not report a truncated entry as cached.
                System.IO.File.Delete(cacheFilename);
                throw;
            }
            if (sendUpdates != null)
            {
                sendUpdates.Update(size + updateOffset, totalSize);
            }
            // The size check comes after the final progress update and after the file is closed. A
            // mismatch throws but leaves the written file in the cache.
            if (size != cloudLength)
            {
                throw new FileSizeMismatchException($"{bucket}/{key}", cloudLength, size);
            }
            try
            {
                if (logToDailyStats)
                {
                    DailyStats s = new DailyStats(DateTime.Today);
                    s.RecordS3Request(1, size);
                    s.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Exception thrown.");
            }

            // The entry is built by reading the cache again, so the returned record has the same
            // key handling and size logic as any other cache lookup.
            var file = GetCachedFile(bucket, key);
            if (file == null)
            {
                throw new StorageProviderException($"Expected file {bucket}/{key} to be in cache!");
            }

            return file;
        }

        private static Stream GetCloudDownloadStream(string bucket, string key, out string cloudEncryptionExt)
        {
            // The cloud container name comes from the configured storage source and replaces the
            // incoming bucket value for the cloud request only.
            bucket = StorageConfig.GetSource().GetContainerName();

            // storage center library
            ICloudStorageProvider cspStorage = StorageUtils.GetNewCloudStorageProvider();

            // With encryption enabled, ".aenc" is tried first, then ".s3enc", then the bare key.
            // With encryption disabled, the bare key is tried first and the encrypted names
            // follow.
            if (!OnPremise.IsEncrDisabled())
            {
                try
                {
                    Stream ret = cspStorage.GetDownloadStream(bucket, key + ".aenc").ExecuteSync();
                    cloudEncryptionExt = ".aenc";
                    return ret;
                }
                catch (StorageHandlerFileNotFoundException fileNotFoundEx)
                {
                    _logger.LogError(fileNotFoundEx, "GetCloudDownloadStream - Failed getting a download Stream of the encrypted file.");
                } 
                
                try
                {
                    Stream ret = cspStorage.GetDownloadStream(bucket, key + ".s3enc").ExecuteSync();
                    cloudEncryptionExt = ".s3enc";
                    return ret;
                }
                catch (StorageHandlerFileNotFoundException fileNotFoundEx)
                {
                    _logger.LogError(fileNotFoundEx, "GetCloudDownloadStream - Failed getting a download Stream of the encrypted file.");
                }

                // The last candidate has no handler, so a not-found error on it reaches the
                // caller, after the earlier misses have been logged.
                Stream rett = cspStorage.GetDownloadStream(bucket, key).ExecuteSync();
                cloudEncryptionExt = string.Empty;
                return rett;
            }
            else
            {
                try
                {
                    Stream ret = cspStorage.GetDownloadStream(bucket, key).ExecuteSync();
                    cloudEncryptionExt = string.Empty;
                    return ret;
                }
                catch (StorageHandlerFileNotFoundException fileNotFoundEx)
                {
                    _logger.LogError(fileNotFoundEx, "GetCloudDownloadStream - Failed getting a download Stream of the file.");
                }
                try
                {
                    Stream ret = cspStorage.GetDownloadStream(bucket, key + ".aenc").ExecuteSync();
                    cloudEncryptionExt = ".aenc";
                    return ret;
                }
                catch (StorageHandlerFileNotFoundException fileNotFoundEx)
                {
                    _logger.LogError(fileNotFoundEx, "GetCloudDownloadStream - Failed getting a download Stream of the encrypted file.");
                }
                Stream rett = cspStorage.GetDownloadStream(bucket, key + ".s3enc").ExecuteSync();
                cloudEncryptionExt = ".s3enc";
                return rett;
            }
        }
        #endregion

        // this moves the file to the cache and returns the size of the cached file
        public long MoveLocalFileToCache(string localFile, string basePath, string filePath)
        {
            // This uses the same three-try pattern with -1 as "not done". A successful move
            // returns the cache file's length, which ends the loop.
            int retries = 3;
            long ret = -1;
            bool logResolved = false;
            _logger.LogDebug("S3StorageProvider.cs: MoveLocalFileToCache {LocalFile} to {BasePath}\\{FilePath}", localFile, basePath, filePath);
            do
            {
                try
                {
                    ret = MoveLocalFileToCacheOnce(localFile, basePath, filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MoveLocalFileToCache - Failed moving {LocalFile} to {BasePath}\\{FilePath}", localFile, basePath, filePath);
                    retries--;
                    if (retries == 0)
                    {
                        _logger.LogError(ex, "MoveLocalFileToCache - Fatal error moving {LocalFile} to {BasePath}\\{FilePath}", localFile, basePath, filePath);
                        throw;
                    }
                    _logger.LogError("Will retry");
                    // The wait shortens as tries run out: 250 ms after the first failure and 1000
                    // ms after the second.
                    Thread.Sleep(retryDelay[retries]);
                    logResolved = true;
                }
            } while (ret == -1);
            if (logResolved)
            {
                _logger.LogInformation("MoveLocalFileToCache - RESOLVED for {LocalFile}", localFile);
            }
            return ret;
        }

        private long MoveLocalFileToCacheOnce(string localFile, string basePath, string filePath)
        {
            string bucketName = GetBucketName(basePath);
            string keyName = filePath.Replace('\\', '/');
            // The key is turned into the cache path without any extension, and its directory is
            // created first. The extension then selects the file name the cache lookup will
            // expect.
            string cacheFilename = LocalCacheFilename(bucketName, keyName);
            string dir = Path.GetDirectoryName(cacheFilename);
            cacheFilename += Encryption.GetEncryptedFileExtensionToUse();
            _directoryUtils.CreateDirectoryIfNotExists(dir);

            try
            {
                // An existing cache file is removed first, because File.Move does not overwrite an
                // existing target.
                _fileUtility.DeleteFileIfExists(cacheFilename);
                // The file is moved, not copied, so the caller's file no longer exists at its
                // original location after success. Its bytes are stored as they are, under the
                // encryption extension.
                System.IO.File.Move(localFile, cacheFilename);
            }
            catch (Exception ex)
            {
                throw new StorageProviderException($"Failure moving file '{localFile}' to cache location '{cacheFilename}'!", ex);
            }

            return new FileInfo(cacheFilename).Length;
        }

        #region Copy from local file

        /// <summary>
        /// filePath is passed by reference because the split path may rename it to the first part's
        /// name. fileMD5 starts empty so it has a value even if every try fails.
        /// </summary>
        public long CopyFromLocalFile(string localFile, string basePath, ref string filePath, out string fileMD5)
        {
            int retries = 3;
            long ret = -1;
            bool logResolved = false;
            fileMD5 = string.Empty;
            do
            {
                try
                {
                    ret = CopyFromLocalFileOnce(localFile, basePath, ref filePath, out fileMD5);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "CopyFromLocalFile - Failed copying {LocalFile} to {BasePath}\\{FilePath}", localFile, basePath, filePath);
                    retries--;
                    if (retries == 0)
                    {
                        throw;
                    }
                    _logger.LogError("Will retry");
                    Thread.Sleep(retryDelay[retries]);
                    logResolved = true;
                }
            } while (ret == -1);

            if (logResolved)
            {
                _logger.LogInformation("CopyFromLocalFile - RESOLVED for {LocalFile}", localFile);
            }

            return ret;
        }

        private long CopyFromLocalFileOnce(string localFile, string basePath, ref string filePath, out string outMD5)
        {
            // Large files go through the split path, where each part is cached under its own key;
            // other files are cached as one key.
            if (_splitFileUtility.FileNeedsSplitting(localFile))
            {
                return CopyFromLocalFileOnceSplit(localFile, basePath, ref filePath, out outMD5);
            }
            else
            {
                return CopyFromLocalFileOnceSingleChunk(localFile, basePath, ref filePath, out outMD5);
            }
        }

        /// <summary>
        /// For example, a storage path ending in "\file.bin" and a part file "file.bin.part1" give
        /// the same path with the last segment replaced and every backslash turned into "/".
        /// </summary>
        private string GetSplitKeyName(string filePath, string localFile)
        {
            // get the filename part from the local file
            string lf = Path.GetFileName(localFile);

            // the returned key name is actually a full SF path, but all '\' have been replaced with '/'
            return SFPathUtils.ReplaceFileName(filePath, lf).Replace('\\', '/');
        }

        /// <summary>
        /// This gives the same replaced path as GetSplitKeyName but with backslash separators, for
        /// use as the item's stored file path.
        /// </summary>
        private string GetSplitFilePath(string filePath, string localFile)
        {
            // get the filename part from the local file
            string lf = Path.GetFileName(localFile);

            // the returned path is a full SF path, with all '/' replaced with '\'
            return SFPathUtils.ReplaceFileName(filePath, lf).Replace('/', '\\');
        }

        private long CopyFromLocalFileOnceSplit(string localFile, string basePath, ref string filePath, out string outMD5)
        {
            string bucketName = GetBucketName(basePath);
            string fileName = GetItemFilename(filePath);
            // Splitting uses the item name from GetItemFilename, so part file names follow the
            // stored item name rather than the local file's name.
            string[] tempFiles = _splitFileUtility.SplitToTempDir(localFile, fileName);
            long size = 0L;

            foreach (var tempFile in tempFiles)
            {
                string keyName = GetSplitKeyName(filePath, tempFile);
                _logger.LogInformation("Saving part: {SaveKey}", keyName);
                bool ok;

                // Errors for a single part are logged at debug level and the loop moves on, so one
                // failed part does not stop the rest. The part then adds nothing to the returned
                // size.
                if (UseDeferredUploads)
                {
                    try
                    {
                        ok = CopyToCacheAndDeferredUploadDir(tempFile, bucketName, keyName, out _);
                        // When deferred uploads are disabled in configuration, the part is still
                        // written to the cache but is not counted in the returned size.
                        if (Configuration.DeferredDisabled)
                        {
                            ok = false;
                        }

                        if (ok)
                        {
                            size += new FileInfo(tempFile).Length;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Exception copying to deferred upload location");
                    }
                }
                else if (UseLocalCache)
                {
                    try
                    {
                        // In cache-only mode, a part already present in the cache is not
                        // rewritten, and its size is not counted.
                        if (GetCachedFile(bucketName, keyName) == null)
                        {
                            CopyToLocalCacheWithEncryption(tempFile, bucketName, keyName, out _);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Exception copying to cache");
                    }
                }
            }

            // The MD5 is taken over the whole original file, not over the parts or their encrypted
            // cache copies.
            outMD5 = Encryption.Wrapper.CreateMD5Object().GetStringFromFile(localFile);
            // The caller's path is changed to the first part's file name, which marks the item as
            // multi-part for later reads.
            filePath = GetSplitFilePath(filePath, tempFiles[0]);
            foreach (var tempFile in tempFiles)
            {
                // Temporary parts are removed whether or not they reached the cache.
                _fileUtility.DeleteFileIfExists(tempFile);
            }
            return size;
        }

        private long CopyFromLocalFileOnceSingleChunk(string localFile, string basePath, ref string filePath, out string outMD5)
        {
            string bucketName = GetBucketName(basePath);
            string keyName = filePath.Replace('\\', '/');

            if (UseDeferredUploads)
            {
                try
                {
                    // The MD5 from the cache copy is passed out only when that copy succeeded and
                    // passed its size check.
                    if (CopyToCacheAndDeferredUploadDir(localFile, bucketName, keyName, out string fileMD5))
                    {
                        outMD5 = fileMD5;

                        // The local file length is returned only when deferred uploads are not
                        // disabled in configuration. Otherwise control falls through and returns 0
                        // with no MD5.
                        if (!Configuration.DeferredDisabled)
                        {
                            return new FileInfo(localFile).Length;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Exception copying to deferred upload location");
                }
            }
            else if (UseLocalCache)
            {
                try
                {
                    // An existing cache entry for the key is kept; the local file is copied only
                    // when nothing is cached yet.
                    if (GetCachedFile(bucketName, keyName) == null)
                    {
                        CopyToLocalCacheWithEncryption(localFile, bucketName, keyName, out _);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Exception copying to cache");
                }
            }
            else
            {
                // With neither deferred uploads nor a local cache, there is nowhere to write the
                // file.
                throw new NotImplementedException();
            }

            // Every route that does not return the file length ends here with a null MD5 and a
            // size of 0. The retry loop accepts 0 as done.
            outMD5 = null;
            return 0L;
        }
        #endregion Copy from local file

        #region Local Cache access

        private static string LocalCacheFilename(string bucket, string key)
        {
            string lcd = LocalCacheDir;
            // The cache path is the configured directory joined with a name derived from bucket
            // and key. The full resolution below is used only for the check, and the unresolved
            // path is returned.
            string path = Path.Combine(lcd, SFPathUtils.MakeLocalCacheFilenameForKey(bucket, key));

            // reject keys that use ".." to resolve outside of the cache directory
            string fullPath = Path.GetFullPath(path);

            string normalizedBase = Path.GetFullPath(lcd);
            // A trailing separator is added so a sibling folder such as "C:\cache2" does not pass
            // as inside "C:\cache" by simple prefix matching.
            if (!normalizedBase.EndsWith(System.IO.Path.DirectorySeparatorChar))
            {
                normalizedBase += Path.DirectorySeparatorChar;
            }

            // The comparison ignores case, matching Windows path rules.
            if (!fullPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"Resolved cache path escapes storage root: '{fullPath}'");
            }

            return path;
        }

        public static CachedFile GetCachedFile(string bucket, string key, bool checkFileSize = false)
        {
            return GetCachedFileHelper(bucket, key);
        }

        private static CachedFile GetCachedFileHelper(string bucket, string key)
        {
            // Touching cached files to postpone cleanup is controlled by configuration and read on
            // every lookup.
            bool doTimestampUpdate = Configuration.UpdateCachedFileTimestamp;

            string path = LocalCacheFilename(bucket, key);
            string s3encr = path + ".s3enc";
            string encr = path + ".aenc";
            bool isEncrypted = false;

            System.IO.FileInfo fi = null;
            // ".aenc" takes priority over ".s3enc", and both take priority over an unsuffixed file
            // at the bare path. Only the ".aenc" form is decrypted to find its size.
            if (System.IO.File.Exists(encr))
            {
                fi = new System.IO.FileInfo(encr);
                isEncrypted = true;
            }
            else if (System.IO.File.Exists(s3encr))
            {
                fi = new System.IO.FileInfo(s3encr);
            }

            if (fi != null)
            {
                // update the file timestamp to reset the cleanup countdown
                if (doTimestampUpdate && !FileInUse(fi.FullName))
                {
                    if (fi.LastWriteTime < DateTime.Now.AddDays(-1))
                    {
                        try
                        {
                            System.IO.File.SetLastWriteTime(fi.FullName, DateTime.Now);
                        }
                        catch (Exception)
                        {
                            // going to squelch this and continue - we may have another process reading this file
                        }
                    }
                }

                #region undecrypt old files
                // read only
                if (key.ToLower().Contains(".encrypt"))
                {
                    if (key.ToLower().EndsWith(".encrypt2"))
                    {
                        key = key.Substring(0, key.Length - 9);
                    }

                    else if (key.ToLower().EndsWith(".encrypt"))
                    {
                        key = key.Substring(0, key.Length - 8);
                    }
                }
                #endregion

                long size = fi.Length;
                if (isEncrypted)
                {
                    // The reported size of an ".aenc" file is the decrypted stream length, so
                    // callers compare it with plaintext sizes rather than the larger encrypted
                    // file.
                    byte[] encKey = Encryption.CreateEncryptionKey(bucket, SFPathUtils.GetEncrPartFromKey(key), fi.FullName);
                    using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var st = Encryption.GetEncryptionObject(fs, fi.FullName, encKey, global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read))
                    {
                        size = st.Length;
                    }
                }
                return new CachedFile
                {
                    Bucket = bucket,
                    Key = key,
                    FilePath = fi.FullName,
                    IsEncrypted = true,
                    FileSize = size
                };
            }
            else if (System.IO.File.Exists(path))
            {
                // An unsuffixed file is reported as not encrypted, with its size on disk.
                System.IO.FileInfo fi2 = new System.IO.FileInfo(path);
                if (key.ToLower().Contains(".encrypt"))
                {
                    if (key.ToLower().EndsWith(".encrypt2"))
                    {
                        key = key.Substring(0, key.Length - 9);
                    }

                    else if (key.ToLower().EndsWith(".encrypt"))
                    {
                        key = key.Substring(0, key.Length - 8);
                    }
                }

                return new CachedFile
                {
                    Bucket = bucket,
                    Key = key,
                    FilePath = path,
                    IsEncrypted = false,
                    FileSize = fi2.Length
                };
            }

            // When nothing matches and the key ends in a legacy suffix, the lookup repeats with
            // the suffix removed. For example, "a/b.doc.encrypt" is retried as "a/b.doc".
            if (key.ToLower().Contains(".encrypt"))
            {
                if (key.ToLower().EndsWith(".encrypt2"))
                {
                    key = key.Substring(0, key.Length - 9);
                }
                else if (key.ToLower().EndsWith(".encrypt"))
                {
                    key = key.Substring(0, key.Length - 8);
                }
                return GetCachedFile(bucket, key);
            }
            // A null result means a cache miss; callers choose whether that is an error, a zero
            // size or a reason to fetch from the cloud.
            return null;
        }

        /// <summary>
        /// The file counts as in use when it cannot be opened for read-write while only readers are
        /// shared, for example when another process has it open for writing. A missing file counts
        /// as not in use.
        /// </summary>
        private static bool FileInUse(string file)
        {
            try
            {
                if (!System.IO.File.Exists(file))
                {
                    return false;
                }
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    return false;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// This returns the number of bytes written to the local file, or -1 after logging on any
        /// failure. CopyToLocalFile turns -1 into an exception so the copy is retried.
        /// </summary>
        private long CopyFromLocalCache(CachedFile cachedFile, string localFilename, IStatusUpdater sendUpdates, int partsDone, int partsTotal)
        {
            try
            {
                // if cached file is encrypted, get decryption key
                byte[] decryptionKey = cachedFile.IsEncrypted ? Encryption.CreateEncryptionKey(cachedFile.Bucket, SFPathUtils.GetEncrPartFromKey(cachedFile.Key), cachedFile.FilePath) : null;

                using (var sourceStream = new FileStream(cachedFile.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var decryptionWrapper = cachedFile.IsEncrypted ? Encryption.GetEncryptionObject(sourceStream, cachedFile.FilePath, decryptionKey, global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read) : null)
                {
                    // Reading through the decryption wrapper gives plaintext, and unencrypted
                    // entries are read directly. Either way, the same copy loop serves both.
                    Stream streamToRead = decryptionWrapper ?? sourceStream;

                    using (var localFileStream = new FileStream(localFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        int bytesRead;
                        DateTime lastUpdate = DateTime.MinValue;
                        // As in SaveCloudFileToLocalCache, each earlier part counts as 536870912
                        // bytes. For part 0 of 2 with a 10-byte part, the total is 10 + 536870912
                        // and the offset is 0.
                        long total = streamToRead.Length + (536870912L * (partsTotal - 1));
                        long updateOffset = 536870912L * partsDone;
                        long currentSize = 0;

                        do
                        {
                            bytesRead = streamToRead.Read(buffer, 0, 65536);
                            if (bytesRead > 0)
                            {
                                localFileStream.Write(buffer, 0, bytesRead);
                                currentSize += bytesRead;

                                if (sendUpdates != null)
                                {
                                    if ((lastUpdate == DateTime.MinValue) || (DateTime.Now.Subtract(lastUpdate) > new TimeSpan(0, 0, 0, 0, 500)))
                                    {
                                        sendUpdates.Update(currentSize + updateOffset, total);
                                        lastUpdate = DateTime.Now;
                                    }
                                }
                            }
                        } while (bytesRead > 0);

                        // The written length is returned instead of the source length, so it
                        // reflects what actually reached the local file.
                        return localFileStream.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Copy from cache did not complete! Cache file={CachedFilePath}, Local file={LocalFilename}", cachedFile.FilePath, localFilename);
                return -1L;
            }
        }

        /// <summary>
        /// This returns the cache file's length, and through md5Hash the hex MD5 of the source
        /// file. It returns -1 after logging and removing the partial file on any failure.
        /// </summary>
        private long CopyToLocalCacheWithEncryption(string localFile, string bucket, string key, out string md5Hash)
        {
            string cachedFilename = LocalCacheFilename(bucket, key);
            string dir = Path.GetDirectoryName(cachedFilename);
            md5Hash = string.Empty;
            // The extension to use comes from the encryption settings, and the key derivation
            // below uses this suffixed path. The read side derives its key from the full cache
            // file path it finds.
            cachedFilename += Encryption.GetEncryptedFileExtensionToUse();
            try
            {
                _directoryUtils.CreateDirectoryIfNotExists(dir);

                var hashProvider = Encryption.Wrapper.CreateMD5Object();
                hashProvider.Initialize();

                bool encrDisabled = OnPremise.IsEncrDisabled();
                byte[] encryptionKey = null;

                // When encryption is disabled on premises, no key is made and the bytes are
                // written unchanged, still under the chosen extension.
                if (!encrDisabled)
                {
                    // get encryption Key
                    encryptionKey = Encryption.CreateEncryptionKey(bucket, SFPathUtils.GetEncrPartFromKey(key), cachedFilename);
                }

                // Create file stream
                // Read raw file into buffer and perform stream manipulation before writing to destination (serving as destination with no Stream differences)
                // Reference within the secondary stream wrapper the Stream created from the raw local file
                using (var sourceStream = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var destinationStream = new FileStream(cachedFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (var encryptionWrapper = !encrDisabled ? Encryption.GetEncryptionObject(destinationStream, cachedFilename, encryptionKey, global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Write) : null)
                {
                    Stream streamToWrite = encryptionWrapper ?? destinationStream;
                    byte[] buffer = new byte[65536];
                    int bytesRead;
                    do
                    {
                        bytesRead = sourceStream.Read(buffer, 0, 65536);

                        if (bytesRead > 0)
                        {
                            // The hash is fed the plaintext bytes before they are written, so the
                            // MD5 describes the original file whether or not the cache copy is
                            // encrypted.
                            hashProvider.HashCore(buffer, 0, bytesRead);
                            streamToWrite.Write(buffer, 0, bytesRead);
                        }
                    } while (bytesRead > 0);
                }

                // Sizes are measured after the streams are disposed, so the encrypted output has
                // been fully flushed.
                long size = new System.IO.FileInfo(cachedFilename).Length;
                long originalSize = new System.IO.FileInfo(localFile).Length;

                // An ".aenc" file may be larger than its source because of encryption overhead but
                // may not be smaller. Any other extension must match the source size exactly.
                if (cachedFilename.EndsWith(".aenc"))
                {
                    // Encrypted file - size should be greater than or equal to original file
                    if (size < originalSize)
                        throw new FileSizeMismatchException(cachedFilename, size, originalSize);
                }
                else if (size != originalSize)
                {
                    // Unencrypted file - size should be same as original file
                    throw new FileSizeMismatchException(cachedFilename, size, originalSize);
                }


                // The MD5 is finalized only after the size checks pass, so a mismatch leaves
                // md5Hash empty.
                byte[] md5 = hashProvider.HashFinal();
                md5Hash = global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(md5);
                return size;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Copy to cache with encryption did not complete! Local file={LocalFile}, bucket={Bucket}, key={Key}", localFile, bucket, key);
                try
                {
                    // A failed delete of the broken file is logged at debug level and does not
                    // change the -1 result.
                    System.IO.File.Delete(cachedFilename);
                }
                catch (Exception fileDeleteEx)
                {
                    _logger.LogDebug(fileDeleteEx, "Failed to delete broken cache file {CacheFilename}", cachedFilename);
                }
                return -1L;
            }
        }

        private bool CopyToCacheAndDeferredUploadDir(string localFilename, string bucket, string key, out string newMD5)
        {
            long localLen = new FileInfo(localFilename).Length;
            newMD5 = string.Empty;
            
            long newLen;
            try
            {
                // The failure result from CopyToLocalCacheWithEncryption is -1, and it also
                // catches its own exceptions. This handler covers anything thrown outside its
                // guarded block.
                newLen = CopyToLocalCacheWithEncryption(localFilename, bucket, key, out newMD5);
            }
            catch
            {
                return false;
            }
            // With AES as the default, the copy may be larger than the source but not smaller;
            // otherwise it must match exactly. A failed copy returns -1, which fails either test
            // for any local length of 0 or more.
            if ((Configuration.UseAESEncryptionByDefault && (localLen > newLen)) || (!Configuration.UseAESEncryptionByDefault && (localLen != newLen)))
            {
                _logger.LogError("Copy to cache did not complete! Copied={CopyLen} bytes, Source={SrcLength} bytes", newLen, localLen);
                return false;
            }
            return true;
        }
        #endregion Local Cache access
    }
}

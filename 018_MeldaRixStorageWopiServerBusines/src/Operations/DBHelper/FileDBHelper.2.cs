/*
 * Keeps one JSON file per stream id inside the folder named by IConfig.FileDBPath, each file
 * holding a string-to-string dictionary. Every operation first resolves the file path through
 * GetItemFilePath, which rejects ids that would land outside the folder or on the folder itself.
 * Put creates a new file and fails if one already exists; Update reads the file, merges new keys
 * over old ones and rewrites it; Remove deletes it; Get reads it back. Put and Update log and
 * rethrow failures, while Remove and Get log and swallow them, and Get reports every failure as
 * null.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations.DBHelper
{
    using System.Collections.Generic;
    using System.IO;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions;
    using MeldaRix.Libraries.Common;
    using log4net;
    using System;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    public interface IDBHelper
    {
        Task PutItemToDBAsync(string streamId, Dictionary<string, string> itemInfo);
        Task UpdateItemInDBAsync(string streamId, Dictionary<string, string> itemInfo);
        void RemoveItemFromDB(string streamId);
        Dictionary<string, string> GetItemFromDB(string streamId);
    }

    /// <summary>
    /// Stores item information as files in a folder
    /// </summary>
    public class FileDBHelper : IDBHelper
    {
        /// <summary>
        /// log the static logger
        /// </summary>
        private static ILog Log = LogManager.GetLogger(typeof(FileDBHelper));

        private readonly IConfig _config;

        public FileDBHelper(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Resolves streamId under sharePath and refuses anything that escapes it. With FileDBPath
        /// /data/db, id abc gives /data/db/abc. Id ../x resolves to /data/x, whose relative path
        /// ../x is rejected. An empty id resolves to the folder itself, with relative path ., and
        /// is rejected. A rooted id replaces the base in Path.Combine, ends up outside the folder
        /// and is rejected too.
        /// </summary>
        private static string GetItemFilePath(string sharePath, string streamId)
        {
            string basePath = Path.GetFullPath(sharePath);
            string filePath = Path.GetFullPath(Path.Combine(basePath, streamId));
            string relativePath = Path.GetRelativePath(basePath, filePath);
            // IsPathRooted covers a target on another drive, where GetRelativePath returns an
            // absolute path; the two StartsWith checks catch both separator styles.
            if (relativePath == "." || relativePath == ".." || Path.IsPathRooted(relativePath)
                || relativePath.StartsWith(".." + Path.DirectorySeparatorChar)
                || relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar))
            {
                throw new ArgumentException("Invalid stream id: " + streamId);
            }

            return filePath;
        }

        public async Task PutItemToDBAsync(string streamId, Dictionary<string, string> itemInfo)
        {
            try
            {
                String sharePath = _config.FileDBPath;
                // Put is the only operation that creates a missing folder; the others treat a
                // missing folder as an error or as an absent item.
                if (!Directory.Exists(sharePath))
                {
                    Log.Info(sharePath + " does not exist. StreamId: " + streamId);
                    Directory.CreateDirectory(sharePath);
                    Log.Info(sharePath + " created successfully. StreamId: " + streamId);
                }

                string filePath = GetItemFilePath(sharePath, streamId);
                string itemInfoString = SafeJsonConverter.Serialize(itemInfo, Formatting.None);
                // FileMode.CreateNew throws IOException when the file already exists, so Put never
                // overwrites an item and Update must be used for that. FileShare.None keeps other
                // handles out while writing.
                using (FileStream fileStream = new FileStream(
                    filePath,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None))
                using (StreamWriter outputFile = new StreamWriter(fileStream))
                {
                    await outputFile.WriteAsync(itemInfoString);
                }
                Log.Debug("Added data to FileDB: " + itemInfoString);
            }
            catch (Exception e)
            {
                Log.Error("Exception in PutItemToDynamoDB. StreamId: " + streamId +", Exception: " + e.ToString());
                // The bare throw keeps the original stack after logging, so callers still see the
                // failure, including the ArgumentException raised for a bad id.
                throw;
            }
        }

        public async Task UpdateItemInDBAsync(string streamId, Dictionary<string, string> updatedItemInfo)
        {
            try
            {
                String sharePath = _config.FileDBPath;
                if (!Directory.Exists(sharePath))
                {
                    Log.Error(sharePath + " does not exist. StreamId: " + streamId);
                    throw new Exception(sharePath + " does not exist. StreamId: " + streamId);
                }

                string filePath = GetItemFilePath(sharePath, streamId);
                string itemInfoString = string.Empty;
                // FileMode.Open throws FileNotFoundException for an unknown id, which the catch
                // logs and rethrows.
                using (FileStream fileStream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                using (StreamReader inputFile = new StreamReader(fileStream))
                {
                    itemInfoString = await inputFile.ReadToEndAsync();
                }
                var itemInfo = SafeJsonConverter.Deserialize<Dictionary<string, string>>(itemInfoString);
                // The merge only adds: keys in updatedItemInfo overwrite or extend the stored
                // ones, and no key is ever removed. Stored {a:1,b:2} with update {b:3,c:4} becomes
                // {a:1,b:3,c:4}.
                foreach(var keyValuePair in updatedItemInfo)
                {
                    if (itemInfo.ContainsKey(keyValuePair.Key))
                    {
                        itemInfo[keyValuePair.Key] = keyValuePair.Value;
                    }
                    else
                    {
                        itemInfo.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }

                string updatedItemInfoString = SafeJsonConverter.Serialize(itemInfo, Formatting.None);
                // The read stream is closed before this reopens the file with Truncate, which
                // empties it before the merged JSON is written.
                using (FileStream fileStream = new FileStream(
                    filePath,
                    FileMode.Truncate,
                    FileAccess.ReadWrite,
                    FileShare.None))
                using (StreamWriter outputFile = new StreamWriter(fileStream))
                {
                    await outputFile.WriteAsync(updatedItemInfoString);
                }
                Log.Debug("Data updated for file: StreamId: " + streamId + ", data: " + updatedItemInfoString);
            }
            catch (Exception e)
            {
                Log.Error("Exception in UpdateItemInDB. StreamId: " + streamId + ", Exception: " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Every failure, including an invalid id, is logged and swallowed, so callers get no
        /// signal when a delete fails.
        /// </summary>
        public void RemoveItemFromDB(string streamId)
        {
            try
            {
                String sharePath = _config.FileDBPath;
                if (!Directory.Exists(sharePath))
                {
                    Log.Info(sharePath + " does not exist. StreamId: " + streamId);
                    return;
                }

                string filePath = GetItemFilePath(sharePath, streamId);
                // A missing file is not an error; removing an unknown id simply returns.
                if (!File.Exists(filePath))
                {
                    Log.Info("Item not found in FileDB. SharePath: " + sharePath +". StreamId: " + streamId);
                    return;
                }

                File.Delete(filePath);
                Log.Debug("Removed item from FileDB. StreamId: " + streamId);
            }
            catch (Exception e)
            {
                Log.Error("Exception in RemoveItemFromDB. StreamId: " + streamId + ", Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns null for a missing folder, a missing file, an invalid id or any read or parse
        /// error, so null does not separate not-found from failure.
        /// </summary>
        public Dictionary<string, string> GetItemFromDB(string streamId)
        {
            Dictionary<string, string> item = new Dictionary<string, string>();

            try
            {
                String sharePath = _config.FileDBPath;
                if (!Directory.Exists(sharePath))
                {
                    Log.Info(sharePath + " does not exist. StreamId: " + streamId);
                    return null;
                }

                string filePath = GetItemFilePath(sharePath, streamId);
                if (!File.Exists(filePath))
                {
                    Log.Info("Item not found in FileDB. SharePath: " + sharePath + ". StreamId: " + streamId);
                    return null;
                }

                string fileDBdata = File.ReadAllText(filePath);
                var itemInfo = SafeJsonConverter.Deserialize<Dictionary<string, string>>(fileDBdata);

                Log.Debug("Item retrived from FileDB: " + fileDBdata);
                return itemInfo;
            }
            catch (Exception e)
            {
                Log.Error("Exception in GetItemFromDB. StreamId: " + streamId + ", Exception: " + e.ToString());
                return null;
            }
        }
    }
}

/*
 * Stores one JSON record of string keys and values per stream id, as a file named by that id in
 * the FileDBPath directory. Put creates the directory if needed and writes a new file. Update
 * reads the existing file, merges keys and rewrites it, so a record must be Put before it can be
 * Updated. Put and Update log failures and rethrow them. Get and Remove log failures and absorb
 * them, returning null or nothing.
 */
using log4net;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations.DBHelper
{
    public class FileDBHelper : IDBHelper
    {
        /// <summary>
        /// FileDBPath is read from the config on every call, so a change to the config takes effect
        /// on the next operation.
        /// </summary>
        private readonly IConfig _config;
        private static ILog Log = LogManager.GetLogger(typeof(FileDBHelper));

        public FileDBHelper(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Put full file item reference to file share.
        /// </summary>
        /// <param name="streamId"></param>
        /// <param name="itemInfo"></param>
        /// <returns></returns>
        public async Task PutItemToDBAsync(string streamId, Dictionary<string, string> itemInfo)
        {
            try
            {
                string sharePath = _config.FileDBPath;
                // Only Put creates a missing directory. Update treats one as an error, and Get and
                // Remove return quietly.
                if (!Directory.Exists(sharePath))
                {
                    Log.Info(sharePath + " does not exist. StreamId: " + streamId);
                    Directory.CreateDirectory(sharePath);
                    Log.Info(sharePath + " created successfully. StreamId: " + streamId);
                }
                var filePath = Path.Combine(sharePath, streamId);
                var itemInfoString = SafeJsonConverter.Serialize(itemInfo);

                // FileMode.CreateNew throws IOException if a file for this stream id already
                // exists, so Put never overwrites a record. FileShare.None keeps other opens out
                // while writing.
                using (FileStream sourceStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (StreamWriter expStream = new StreamWriter(sourceStream))
                {
                    await expStream.WriteAsync(itemInfoString);
                }

                Log.Debug("Added data to FileDB: " + itemInfoString);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in PutItemToDynamoDB. StreamId: " + streamId + ", Exception: " + LogRedaction.DescribeException(ex));
                // A bare throw passes the original exception and stack trace on to the caller
                // after logging.
                throw;
            }
        }

        /// <summary>
        /// Update the existing item info to fileshare
        /// </summary>
        /// <param name="streamId"></param>
        /// <param name="updatedItemInfo"></param>
        /// <returns></returns>
        public async Task UpdateItemInDBAsync(string streamId, Dictionary<string, string> updatedItemInfo)
        {
            try
            {
                string sharePath = _config.FileDBPath;
                if (!Directory.Exists(sharePath))
                {
                    Log.Error(sharePath + " does not exist. StreamId: " + streamId);
                    // This exception is caught by the catch below, so it is logged a second time
                    // and then rethrown.
                    throw new Exception(sharePath + " does not exist. StreamId: " + streamId);
                }

                var filePath = Path.Combine(sharePath, streamId);
                var itemInfoString = string.Empty;

                // FileMode.Open throws FileNotFoundException when no record exists for the stream
                // id. The catch logs it and rethrows.
                using (FileStream expSourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader expStream = new StreamReader(expSourceStream))
                {
                    itemInfoString = await expStream.ReadToEndAsync();
                }

                var itemInfoDict = SafeJsonConverter.Deserialize<Dictionary<string, string>>(itemInfoString);

                // Keys in the update are added or overwritten, and stored keys absent from the
                // update are kept; no key is removed. Stored {a:1,b:2} updated with {b:3,c:4}
                // becomes {a:1,b:3,c:4}.
                foreach (var row in updatedItemInfo)
                {
                    itemInfoDict[row.Key] = row.Value;
                }

                var updatedItemInfoString = SafeJsonConverter.Serialize(itemInfoDict);
                // FileMode.Truncate requires the file to exist and empties it, so the new JSON
                // replaces the old text instead of overwriting only its start.
                using (FileStream writerStream = new FileStream(filePath, FileMode.Truncate, FileAccess.ReadWrite, FileShare.None))
                using (StreamWriter expStream = new StreamWriter(writerStream))
                {
                    await expStream.WriteAsync(updatedItemInfoString);
                }
                Log.Debug("Data updated for file: StreamId: " + streamId + ", data: " + updatedItemInfoString);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in UpdateItemInDB. StreamId: " + streamId + ", Exception: " + LogRedaction.DescribeException(ex));
                throw;
            }
        }

        /// <summary>
        /// Remove the item info from file share.
        /// </summary>
        /// <param name="streamId"></param>
        /// <returns></returns>
        public void RemoveItemFromDB(string streamId)
        {
            try
            {
                string sharePath = _config.FileDBPath;
                // A missing directory or file is not an error for removal. The method logs it and
                // returns.
                if (!Directory.Exists(sharePath))
                {
                    Log.Info(sharePath + " does not exist. StreamId: " + streamId);
                    return;
                }

                var filePath = Path.Combine(sharePath, streamId);
                if (!File.Exists(filePath))
                {
                    Log.Info("Item not found in FileDB. SharePath: " + sharePath + ". StreamId: " + streamId);
                    return;
                }

                File.Delete(filePath);
                Log.Debug("Removed item from FileDB. StreamId: " + streamId);
            }
            catch (Exception ex)
            {
                // Exceptions during deletion are logged and not rethrown, so the caller sees the
                // same outcome as a successful removal.
                Log.Error("Exception in RemoveItemFromDB. StreamId: " + streamId + ", Exception: " + LogRedaction.DescribeException(ex));
            }
            return;
        }

        /// <summary>
        /// Get item info based on streamId
        /// </summary>
        /// <param name="streamId"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetItemFromDB(string streamId)
        {
            try
            {
                string sharePath = _config.FileDBPath;
                // Null comes back for a missing directory, a missing file, or any read or parse
                // exception, so null does not tell absence apart from failure.
                if (!Directory.Exists(sharePath))
                {
                    Log.Info(sharePath + " does not exist. StreamId: " + streamId);
                    return null;
                }
                var filePath = Path.Combine(sharePath, streamId);
                if (!File.Exists(filePath))
                {
                    Log.Info("Item not found in FileDB. SharePath: " + sharePath + ". StreamId: " + streamId);
                    return null;
                }

                // Reads synchronously, unlike Put and Update.
                var itemInfoString = File.ReadAllText(filePath);
                var dict = SafeJsonConverter.Deserialize<Dictionary<string, string>>(itemInfoString);

                Log.Debug("Item retrived from FileDB: " + itemInfoString);
                return dict;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in GetItemFromDB. StreamId: " + streamId + ", Exception: " + LogRedaction.DescribeException(ex));
                return null;
            }
        }
    }
}

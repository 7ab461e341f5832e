/*
 * Tracks uploads in progress in process-wide static state and mirrors each one as a task in
 * AppStatus, so progress can be shown and finished or stale uploads removed. An upload is
 * registered by AddUpload or one of the AddStreamingUpload overloads, which create its task, and
 * then receives progress through UpdateUpload (absolute byte count) or UpdateThreadedUpload (added
 * bytes). It ends with FinishedUpload, CancelledUpload or FinishedOneStepUpload, each of which
 * deletes the task with a final message. CleanAbandonedUploads cancels uploads idle for 30
 * minutes, and the getters read the shared ID list and ID-to-info table, which are always accessed
 * under one lock.
 */
using System;
using System.Collections;

namespace MeldaRix.Libraries.StorageCenter;
public class UploadList
{
    #region UploadInProgressInfo class

    /// <summary>
    /// Per-upload record held in the shared table; getters hand out this same instance, so callers
    /// see later progress updates without fetching it again.
    /// </summary>
    public class UploadInProgressInfo
    {
        public string UploadID { get; set; }
        public long BytesUploaded { get; set; }
        public long BytesTotal { get; set; }
        /// <summary>
        /// ID returned by AppStatus.AddTask at registration, used for every later status update and
        /// for deleting the task.
        /// </summary>
        public int TaskID { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Refreshed on each update and at finish or cancel; CleanAbandonedUploads compares it
        /// against a 30-minute cutoff.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// True for streamed uploads, whose status text says "streamed" and may give no percentage
        /// when BytesTotal is 0.
        /// </summary>
        public bool Streaming { get; set; }
    }

    #endregion

    #region Private Stuff

    /// <summary>
    /// Guards both activeUploads and uploadInfo, which must change together so an ID is in the list
    /// exactly when it has an entry in the table.
    /// </summary>
    private static object syncLock = new object();
    /// <summary>
    /// IDs in registration order; CleanAbandonedUploads and the task-ID lookup walk this list
    /// rather than the table.
    /// </summary>
    private static ArrayList activeUploads = new ArrayList();
    /// <summary>
    /// Maps upload ID to its UploadInProgressInfo; the Hashtable indexer yields null for an unknown
    /// ID, which the lookups treat as "unknown upload".
    /// </summary>
    private static Hashtable uploadInfo = new Hashtable();

    /// <summary>
    /// Private so the class cannot be instantiated; all state and members are static.
    /// </summary>
    private UploadList()
    {
    }


    #endregion

    #region Implementation

    /// <summary>
    /// Registers a non-streaming upload of known size. The task is created before the lock is
    /// taken, so a failure during registration still leaves that task in AppStatus. If the ID is
    /// already registered, Hashtable.Add throws after the list append, and the exception is only
    /// logged.
    /// </summary>
    public static void AddUpload(string uploadID, long bytesTotal)
    {
        try
        {
            DateTime now = DateTime.Now;
            UploadInProgressInfo info = new UploadInProgressInfo();

            info.UploadID = uploadID;
            info.TaskID = AppStatus.AddTask("upload " + uploadID, String.Format("initializing, {0:0,0} bytes total", bytesTotal));
            info.BytesUploaded = 0;
            info.BytesTotal = bytesTotal;
            info.StartTime = now;
            info.LastUpdated = now;
            info.Streaming = false;

            // The list and the table are both updated inside one lock, so readers never see one
            // changed without the other.
            lock (syncLock)
            {
                activeUploads.Add(uploadID);
                uploadInfo.Add(uploadID, info);
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }

    /// <summary>
    /// Registers a streaming upload of unknown size; BytesTotal stays 0, so progress is reported as
    /// a raw byte count.
    /// </summary>
    public static void AddStreamingUpload(string uploadID)
    {
        try
        {
            DateTime now = DateTime.Now;
            UploadInProgressInfo info = new UploadInProgressInfo();

            info.UploadID = uploadID;
            info.TaskID = AppStatus.AddTask("upload " + uploadID, "initializing, streaming");
            info.BytesUploaded = 0;
            info.BytesTotal = 0;
            info.StartTime = now;
            info.LastUpdated = now;
            info.Streaming = true;

            lock (syncLock)
            {
                activeUploads.Add(uploadID);
                uploadInfo.Add(uploadID, info);
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }

    /// <summary>
    /// Registers a streaming upload of known size; unlike the other two registration methods it
    /// returns quietly when the ID is already present.
    /// </summary>
    public static void AddStreamingUpload(string uploadID, long bytesTotal)
    {

        // don't add the same upload twice
        if (uploadInfo.ContainsKey(uploadID))
        {
            return;
        }

        try
        {
            DateTime now = DateTime.Now;
            UploadInProgressInfo info = new UploadInProgressInfo();

            info.UploadID = uploadID;
            info.TaskID = AppStatus.AddTask("upload " + uploadID, String.Format("initializing, streaming, {0:0,0} bytes total", bytesTotal));
            info.BytesUploaded = 0;
            info.BytesTotal = bytesTotal;
            info.StartTime = now;
            info.LastUpdated = now;
            info.Streaming = true;

            lock (syncLock)
            {
                activeUploads.Add(uploadID);
                uploadInfo.Add(uploadID, info);
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }

    /// <summary>
    /// Sets the absolute byte count reached so far and rewrites the task status. Unknown IDs are
    /// ignored.
    /// </summary>
    public static void UpdateUpload(string uploadID, long bytesUploaded)
    {
        try
        {
            lock (syncLock)
            {
                UploadInProgressInfo info;
                try
                {
                    // A null ID makes the Hashtable indexer throw; the catch turns that into a
                    // silent return.
                    info = (UploadInProgressInfo)uploadInfo[uploadID];
                }
                catch
                {
                    return;
                }
                if (info == null) return;  // unknown upload

                info.BytesUploaded = bytesUploaded;
                info.LastUpdated = DateTime.Now;

                uploadInfo[uploadID] = info; // put info back (C# doesn't copy the object)

                // update the status
                if (!info.Streaming)
                {
                    // Integer percentage: 2,500 of 10,000 bytes gives 250,000 / 10,000 = 25. A
                    // zero total makes the divisor 1, so the figure is BytesUploaded * 100.
                    AppStatus.UpdateTask(info.TaskID, String.Format("{0}% of {1:0,0} bytes uploaded",
                                                                                                (int)((info.BytesUploaded * 100) /
                                                                                                             ((info.BytesTotal == 0) ? 1 : info.BytesTotal)),
                                                                                                info.BytesTotal));
                }
                else
                {
                    // A streaming upload with a known size shows a percentage like a normal
                    // upload; with size 0 only the byte count is shown.
                    if (info.BytesTotal > 0)
                    {
                        AppStatus.UpdateTask(info.TaskID, String.Format("{0}% of {1:0,0} bytes streamed",
                                                                                                (int)((info.BytesUploaded * 100) /
                                                                                                            ((info.BytesTotal == 0) ? 1 : info.BytesTotal)),
                                                                                                info.BytesTotal));
                    }
                    else
                    {
                        AppStatus.UpdateTask(info.TaskID, String.Format("{0} bytes streamed", info.BytesUploaded));
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }

    /// <summary>
    /// Adds a chunk size to the running count, for callers that report increments rather than
    /// totals. It returns the new total, for example 4,096 then 4,096 gives 8,192. It returns -1
    /// for an unknown or null ID or any exception, which is not logged here.
    /// </summary>
    public static long UpdateThreadedUpload(string uploadID, long bytesUploaded)
    {
        try
        {
            lock (syncLock)
            {
                UploadInProgressInfo info;

                try
                {
                    info = (UploadInProgressInfo)uploadInfo[uploadID];
                }
                catch
                {
                    return -1;
                }
                if (info == null) return -1;  // unknown upload

                // Increments rather than assigns, so concurrent chunk reports for one upload
                // accumulate correctly under the lock.
                info.BytesUploaded += bytesUploaded;
                info.LastUpdated = DateTime.Now;

                uploadInfo[uploadID] = info; // put info back (C# doesn't copy the object)

                // update the status
                if (!info.Streaming)
                {
                    AppStatus.UpdateTask(info.TaskID, String.Format("{0}% of {1:0,0} bytes uploaded",
                                                                                                (int)((info.BytesUploaded * 100) /
                                                                                                             ((info.BytesTotal == 0) ? 1 : info.BytesTotal)),
                                                                                                info.BytesTotal));
                }
                else
                {
                    if (info.BytesTotal > 0)
                    {
                        AppStatus.UpdateTask(info.TaskID,
                                                                String.Format("{0}% of {1:0,0} bytes streamed",
                                                                              (int)((info.BytesUploaded * 100) /
                                                                                             ((info.BytesTotal == 0) ? 1 : info.BytesTotal)),
                                                                info.BytesTotal));
                    }
                    else
                    {
                        AppStatus.UpdateTask(info.TaskID, String.Format("{0} bytes streamed", info.BytesUploaded));
                    }
                }

                return info.BytesUploaded;
            }
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Removes a finished upload from both collections and deletes its task. The final status
    /// appends the caller's message to the last known percentage, which is not forced to 100%.
    /// </summary>
    public static void FinishedUpload(string uploadID, string message)
    {

        try
        {
            lock (syncLock)
            {
                UploadInProgressInfo info;

                try
                {
                    info = (UploadInProgressInfo)uploadInfo[uploadID];
                }
                catch
                {
                    return;
                }
                if (info == null) return;  // unknown upload

                info.LastUpdated = DateTime.Now;

                try
                {
                    // ArrayList.Remove drops only the first matching ID; the table entry is
                    // removed next regardless of what happens here.
                    activeUploads.Remove(uploadID);
                }
                catch (Exception e)
                {
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                                    "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                                    e.StackTrace);
                }
                uploadInfo.Remove(uploadID);

                // update the status
                AppStatus.DeleteTask(info.TaskID, String.Format("{0}% of {1:0,0} bytes uploaded {2}",
                                                                                                (int)((info.BytesUploaded * 100) /
                                                                                                             ((info.BytesTotal == 0) ? 1 : info.BytesTotal)),
                                                                                                info.BytesTotal, message));
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }

    /// <summary>
    /// Same removal and task deletion as FinishedUpload; only the caller's message differs.
    /// CleanAbandonedUploads passes "(abandoned)".
    /// </summary>
    public static void CancelledUpload(string uploadID, string message)
    {

        try
        {
            lock (syncLock)
            {
                UploadInProgressInfo info;

                try
                {
                    info = (UploadInProgressInfo)uploadInfo[uploadID];
                }
                catch
                {
                    return;
                }
                if (info == null) return;  // unknown upload

                info.LastUpdated = DateTime.Now;

                try
                {
                    activeUploads.Remove(uploadID);
                }
                catch (Exception e)
                {
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                                    "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                                    e.StackTrace);
                }
                uploadInfo.Remove(uploadID);

                // update the status
                AppStatus.DeleteTask(info.TaskID, String.Format("{0}% of {1:0,0} bytes uploaded {2}",
                                                                                                (int)((info.BytesUploaded * 100) /
                                                                                                             ((info.BytesTotal == 0) ? 1 : info.BytesTotal)),
                                                                                                info.BytesTotal, message));
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }




    /// <summary>
    /// Closes an upload in one call with caller-supplied byte counts, whether or not it was
    /// registered. An untracked ID gets a fresh task that is deleted at once, so the final message
    /// still appears in AppStatus.
    /// </summary>
    public static void FinishedOneStepUpload(string uploadID, long bytesUploaded, long bytesTotal, string message)
    {
        try
        {
            lock (syncLock)
            {
                int taskID;
                bool found = false;

                // The stored BytesUploaded and BytesTotal are ignored here; only the task ID is
                // taken from a registered upload.
                if (uploadInfo.ContainsKey(uploadID))
                {
                    UploadInProgressInfo info = (UploadInProgressInfo)uploadInfo[uploadID];
                    taskID = info.TaskID;
                    found = true;
                }
                else
                {
                    taskID = AppStatus.AddTask("upload " + uploadID, "");
                }

                // A zero total is reported as 100% rather than dividing by zero.
                if (bytesTotal == 0)
                {
                    AppStatus.DeleteTask(taskID, String.Format("100% of 0 bytes uploaded {0}", message));
                }
                else
                {
                    // Example: 750 of 1,000 bytes gives (750 * 100) / 1,000 = 75%.
                    AppStatus.DeleteTask(taskID, String.Format("{0}% of {1:0,0} bytes uploaded {2}",
                        (int)((bytesUploaded * 100) / bytesTotal), bytesTotal, message));
                }

                // Entries are removed only after the task is deleted; if DeleteTask throws, the
                // upload stays registered and the exception is logged.
                if (found) { activeUploads.Remove(uploadID); uploadInfo.Remove(uploadID); }
            }
        }
        catch (Exception e)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                            "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                            e.StackTrace);
        }
    }

    /// <summary>
    /// Cancels every upload whose LastUpdated is at or before now minus 30 minutes.
    /// </summary>
    public static void CleanAbandonedUploads()
    {
        ArrayList abandoned = new ArrayList();
        DateTime cutoff = DateTime.Now.Subtract(new TimeSpan(0, 30, 0)); // 30 minutes

        lock (syncLock)
        {
            // Matches are only collected here, because CancelledUpload removes from activeUploads
            // and changing the list inside this foreach would break the enumeration.
            foreach (string id in activeUploads)
            {
                try
                {
                    // An ID in the list with no table entry casts to null and throws on
                    // .LastUpdated; that is logged and the scan goes on.
                    if (((UploadInProgressInfo)(uploadInfo[id])).LastUpdated <= cutoff) { abandoned.Add(id); }
                }
                catch (Exception e)
                {
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                                    "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                                    e.StackTrace);
                }
            }
        }

        // Runs outside the lock; each CancelledUpload takes the lock itself and returns quietly if
        // the upload already finished in the meantime.
        foreach (object o in abandoned)
        {
            CancelledUpload((string)o, "(abandoned)");
        }
    }

    /// <summary>
    /// Returns a new array of the registered uploads sorted by ID with the default string comparer.
    /// The array is a snapshot, but its elements are the live info objects.
    /// </summary>
    public static UploadInProgressInfo[] GetActiveUploads()
    {
        UploadInProgressInfo[] infoArray;
        lock (syncLock)
        {
            // Keys are taken from the table, not from activeUploads, so an ID listed twice in the
            // list still appears once.
            string[] activeUploadIds = new string[uploadInfo.Count];
            uploadInfo.Keys.CopyTo(activeUploadIds, 0);
            Array.Sort(activeUploadIds);
            infoArray = new UploadInProgressInfo[uploadInfo.Count];
            for (int index = 0; index < activeUploadIds.Length; index++)
            {
                infoArray[index] = (UploadInProgressInfo)uploadInfo[activeUploadIds[index]];
            }
        }

        return infoArray;
    }

    /// <summary>
    /// Returns the live record for an ID, or null when the ID is unknown or null.
    /// </summary>
    public static UploadInProgressInfo GetUploadInProgressInfo(string uploadID)
    {
        lock (syncLock)
        {
            try
            {
                try { return (UploadInProgressInfo)uploadInfo[uploadID]; }
                catch { return null; }
            }
            catch (Exception e)
            {
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                                "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                                e.StackTrace);
            }
        }
        return null;
    }

    /// <summary>
    /// Linear search of activeUploads for the record whose TaskID matches; returns the first match
    /// or null when none is found.
    /// </summary>
    public static UploadInProgressInfo GetUploadInProgressInfo(int taskId)
    {
        lock (syncLock)
        {
            foreach (string id in activeUploads)
            {
                try
                {
                    UploadInProgressInfo info = (UploadInProgressInfo)uploadInfo[id];
                    if (info.TaskID == taskId) return info;
                }
                catch (Exception e)
                {
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error,
                                                    "Exception thrown. Message: " + e.Message + " Stacktrace: " +
                                                    e.StackTrace);
                }
            }
        }
        return null;
    }
    #endregion
}

/*
 * Stores a threaded upload's status, including its thread count, as one pipe-separated line in the
 * status file; Save writes it, and the base constructor calls LoadStatusFile to read it, so every
 * new instance reflects the disk.
 */
using MeldaRix.Libraries.Common.Extensions;

namespace DocumentumConnector.Uploaders
{
    public class ThreadedUpload : ResumableUploadBase, IResumableUpload
    {
        /// <summary>
        /// ProcessUploadData passes this value to UpdateRunningHash for every chunk.
        /// </summary>
        public int NumberOfUploadThreads { get; set; }

        public ThreadedUpload()
        {
        }

        public ThreadedUpload(string id) : base(id)
        {
        }

        public override void LoadStatusFile()
        {
            var loaded = LoadFromDisk(true);
            if (!loaded.IsNullOrEmpty())
            {
                // Field 14 (UnZip) is skipped and the thread count is read from field 15; the MD5
                // appended by PersistToDisk is the last field.
                var vals = loaded.Split('|');
                Filename = vals[2];
                FileSize = long.Parse(vals[3]);
                FileHash = vals[4];
                BatchId = vals[5];
                BytesReceivedSoFar = long.Parse(vals[6]);
                LogUpdatesBaseUrl = vals[7];
                StreamEncrypt = System.Convert.ToBoolean(vals[8]);
                NewFileName = vals[9];
                ChunkedFile = System.Convert.ToBoolean(vals[10]);
                ChunkCount = System.Convert.ToInt32(vals[11]);
                ChunkFileSetId = System.Convert.ToUInt64(vals[12]);
                LastChunkSize = System.Convert.ToInt64(vals[13]);
                NumberOfUploadThreads = System.Convert.ToInt32(vals[15]);
                Tool = vals[16];
                UserId = vals[17] ?? "";
                ParentId = vals[18] ?? "";
            }
            else
            {
                // With no status file Filename is "", which GetAndValidateUploadJob treats as an
                // unknown id, and the thread count falls back to 4.
                Filename = "";
                FileSize = -1;
                FileHash = "";
                BatchId = "";
                BytesReceivedSoFar = 0;
                LogUpdatesBaseUrl = "";
                NumberOfUploadThreads = 4;
            }
        }

        public void Save()
        {
            PersistToDisk(ToString(), true);
        }

        public new string ToString()
        {
            // Field order must match the indices in LoadStatusFile; being declared new, this
            // format is used only through a ThreadedUpload-typed reference.
            return $"{nameof(ThreadedUpload)}|{UploadId}|{Filename}|{FileSize}|{FileHash}|{BatchId}|{BytesReceivedSoFar}|{LogUpdatesBaseUrl}|{StreamEncrypt}|{NewFileName}|{ChunkedFile}|{ChunkCount}|{ChunkFileSetId}|{LastChunkSize}|{UnZip}|{NumberOfUploadThreads}|{Tool}|{UserId}|{ParentId}";
        }
    }
}

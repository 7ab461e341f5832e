/*
 * Stores a streaming upload's status, including its Index, as one pipe-separated line in the
 * status file; Save writes it and LoadStatusFile, run from the base constructor, parses it back.
 */
using MeldaRix.Libraries.Common.Extensions;

namespace DocumentumConnector.Uploaders
{
    public class StreamingUpload : ResumableUploadBase, IResumableUpload
    {
        public uint Index { get; set; }

        public StreamingUpload()
        {
        }

        public StreamingUpload(string id) : base(id)
        {
        }

        public override void LoadStatusFile()
        {
            var loaded = LoadFromDisk(true);
            if (!loaded.IsNullOrEmpty())
            {
                // Index sits at field 8, so every later field is one place further than in
                // ResumableUpload; field 15 (UnZip) is skipped, and the MD5 from PersistToDisk
                // comes last.
                var vals = loaded.Split('|');
                Filename = vals[2];
                FileSize = long.Parse(vals[3]);
                FileHash = vals[4];
                BatchId = vals[5];
                BytesReceivedSoFar = long.Parse(vals[6]);
                LogUpdatesBaseUrl = vals[7];
                // uint.Parse throws if the stored index is negative or not a number, which aborts
                // loading the job.
                Index = uint.Parse(vals[8]);
                StreamEncrypt = System.Convert.ToBoolean(vals[9]);
                NewFileName = vals[10];
                ChunkedFile = System.Convert.ToBoolean(vals[11]);
                ChunkCount = System.Convert.ToInt32(vals[12]);
                ChunkFileSetId = System.Convert.ToUInt64(vals[13]);
                LastChunkSize = System.Convert.ToInt64(vals[14]);
                Tool = vals[16];
                UserId = vals[17] ?? "";
                ParentId = vals[18] ?? "";
            }
            else
            {
                // With no status file these defaults apply, and FileSize -1 makes IsValid false.
                Filename = "";
                FileSize = -1;
                FileHash = "";
                BatchId = "";
                BytesReceivedSoFar = 0;
                LogUpdatesBaseUrl = "";
                Index = 0;
            }
        }

        public void Save()
        {
            PersistToDisk(ToString(), true);
        }

        /// <summary>
        /// Field order must match the indices in LoadStatusFile; because the method is declared
        /// new, only calls typed as StreamingUpload get this format.
        /// </summary>
        public new string ToString()
        {
            return $"{nameof(StreamingUpload)}|{UploadId}|{Filename}|{FileSize}|{FileHash}|{BatchId}|{BytesReceivedSoFar}|{LogUpdatesBaseUrl}|{Index}|{StreamEncrypt}|{NewFileName}|{ChunkedFile}|{ChunkCount}|{ChunkFileSetId}|{LastChunkSize}|{UnZip}|{Tool}|{UserId}|{ParentId}";
        }
    }
}

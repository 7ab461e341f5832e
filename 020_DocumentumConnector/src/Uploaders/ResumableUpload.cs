/*
 * Stores a resumable upload's status as one pipe-separated line in the status file, written by
 * Save and read back by LoadStatusFile, which runs from the base constructor.
 */
using MeldaRix.Libraries.Common.Extensions;

namespace DocumentumConnector.Uploaders
{
    public class ResumableUpload : ResumableUploadBase, IResumableUpload
    {
        public ResumableUpload()
        {
        }

        public ResumableUpload(string id) : base(id)
        {
        }

        public override void LoadStatusFile()
        {
            var loaded = LoadFromDisk(true);
            if (!loaded.IsNullOrEmpty())
            {
                // Field 0 is the type name and field 1 is the upload id; field 14 (UnZip) is not
                // read back, and the MD5 added by PersistToDisk is the last field.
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
                UserId = vals[15] ?? "";
                ParentId = vals[16] ?? "";
            }
            else
            {
                // With no status file, FileSize -1 makes IsValid false.
                Filename = "";
                FileSize = -1;
                FileHash = "";
                BatchId = "";
                BytesReceivedSoFar = 0;
                LogUpdatesBaseUrl = "";
            }
        }

        public void Save()
        {
            PersistToDisk(ToString(), true);
        }

        /// <summary>
        /// This hides ToString rather than overriding it, so a call through a base or object
        /// reference returns the default text, not this line.
        /// </summary>
        public new string ToString()
        {
            return $"{nameof(ResumableUpload)}|{UploadId}|{Filename}|{FileSize}|{FileHash}|{BatchId}|{BytesReceivedSoFar}|{LogUpdatesBaseUrl}|{StreamEncrypt}|{NewFileName}|{ChunkedFile}|{ChunkCount}|{ChunkFileSetId}|{LastChunkSize}|{UnZip}|{UserId}|{ParentId}";
        }
    }
}

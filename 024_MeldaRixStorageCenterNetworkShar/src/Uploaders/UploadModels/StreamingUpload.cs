/*
 * Keeps the state of a streaming upload, including its chunk Index, as one pipe-delimited line in
 * the status file. Construction goes through the base constructor's call to LoadStatusFile, which
 * fills the properties from disk or resets them. Save writes them back with a hash that the next
 * load verifies.
 */
using System;
using MeldaRix.Libraries.Common.Extensions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
///     This class represents a streaming upload request after the initial redirect and token has been validated.
///     It contains all of the required properties to begin and resume the submission of byte streamed media.
/// </summary>
public class StreamingUpload : ResumableUploadBase, IResumableUpload
{
    /// <summary>
    /// Saved at position 8, which moves every later field one place from the ResumableUpload
    /// layout.
    /// </summary>
    public uint Index { get; set; }

    public StreamingUpload()
    {
    }

    public StreamingUpload(string id) : base(id)
    {
    }


    public override void LoadStatusFile()
    {
        // Throws ApplicationException when the stored hash doesn't match the contents.
        var toDecode = LoadFromDisk(true);
        if (!toDecode.IsNullOrEmpty())
        {
            // Example: "StreamingUpload|id|a.bin|10|..." gives Filename a.bin and FileSize 10.
            // Positions 0, 1 and 15 (tag, id and UnZip) are not read back.
            var lines = toDecode.Split('|');
            Filename = lines[2];
            FileSize = long.Parse(lines[3]);
            FileHash = lines[4];
            BatchId = lines[5];
            BytesReceivedSoFar = long.Parse(lines[6]);
            LogUpdatesBaseUrl = lines[7];
            Index = uint.Parse(lines[8]);
            StreamEncrypt = Convert.ToBoolean(lines[9]);
            NewFileName = lines[10];
            ChunkedFile = Convert.ToBoolean(lines[11]);
            ChunkCount = Convert.ToInt32(lines[12]);
            ChunkFileSetId = Convert.ToUInt64(lines[13]);
            LastChunkSize = Convert.ToInt64(lines[14]);
            Tool = lines[16];
            UserId = lines[17] ?? "";
            ParentId = lines[18] ?? "";
        }
        else
        {
            // A missing file leaves FileSize at -1, so IsValid is false, and restarts Index at 0.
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

    public new string ToString()
    {
        var result = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}|{17}|{18}",
            "StreamingUpload",
            UploadId,
            Filename,
            FileSize,
            FileHash,
            BatchId,
            BytesReceivedSoFar,
            LogUpdatesBaseUrl,
            Index,
            StreamEncrypt,
            NewFileName,
            ChunkedFile,
            ChunkCount,
            ChunkFileSetId,
            LastChunkSize,
            UnZip,
            Tool,
            UserId,
            ParentId);
        return result;
    }
}

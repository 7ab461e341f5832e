/*
 * Keeps the state of a threaded upload, including how many upload threads it uses, as one
 * pipe-delimited line in the status file. The base constructor calls LoadStatusFile, so each
 * instance starts from disk or from defaults. Save writes the properties back through ToString,
 * and PersistToDisk appends a hash that LoadFromDisk checks.
 */
using System;
using MeldaRix.Libraries.Common.Extensions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
///     This class represents a ThreadedUpload initialization request after the initial redirect and token has been validated.
///     It contains all of the required properties to begin and resume the submission of byte streamed media.
/// </summary>
public class ThreadedUpload : ResumableUploadBase, IResumableUpload
{
    /// <summary>
    /// Stored at position 15, after UnZip, so this layout differs from StreamingUpload's even
    /// though both have 19 fields.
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
        // A hash mismatch throws ApplicationException before any field is parsed.
        var toDecode = LoadFromDisk(true);
        if (!toDecode.IsNullOrEmpty())
        {
            var lines = toDecode.Split('|');
            Filename = lines[2];
            FileSize = long.Parse(lines[3]);
            FileHash = lines[4];
            BatchId = lines[5];
            BytesReceivedSoFar = long.Parse(lines[6]);
            LogUpdatesBaseUrl = lines[7];
            StreamEncrypt = Convert.ToBoolean(lines[8]);
            NewFileName = lines[9];
            ChunkedFile = Convert.ToBoolean(lines[10]);
            ChunkCount = Convert.ToInt32(lines[11]);
            ChunkFileSetId = Convert.ToUInt64(lines[12]);
            LastChunkSize = Convert.ToInt64(lines[13]);
            // Position 14 holds UnZip and is skipped; positions 0 and 1 (tag and id) are not read
            // back either.
            NumberOfUploadThreads = Convert.ToInt32(lines[15]);
            Tool = lines[16];
            UserId = lines[17] ?? "";
            ParentId = lines[18] ?? "";
        }
        else
        {
            Filename = "";
            FileSize = -1;
            FileHash = "";
            BatchId = "";
            BytesReceivedSoFar = 0;
            LogUpdatesBaseUrl = "";
            // Without a status file the upload starts with four threads and FileSize -1, which
            // makes IsValid false.
            NumberOfUploadThreads = 4;
        }
    }

    public void Save()
    {
        PersistToDisk(ToString(), true);
    }

    public new string ToString()
    {
        var result = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}|{17}|{18}",
            "ThreadedUpload",
            UploadId,
            Filename,
            FileSize,
            FileHash,
            BatchId,
            BytesReceivedSoFar,
            LogUpdatesBaseUrl,
            StreamEncrypt,
            NewFileName,
            ChunkedFile,
            ChunkCount,
            ChunkFileSetId,
            LastChunkSize,
            UnZip,
            NumberOfUploadThreads,
            Tool,
            UserId,
            ParentId);
        return result;
    }
}

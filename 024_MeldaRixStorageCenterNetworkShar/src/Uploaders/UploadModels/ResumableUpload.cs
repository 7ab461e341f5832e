/*
 * Saves and restores a resumable upload's state as one pipe-delimited line in its status file.
 * Every constructor reaches the base constructor, which calls LoadStatusFile, so each new instance
 * is either filled from disk or reset. Save writes the properties back with a hash that the next
 * load checks.
 */
using System;
using MeldaRix.Libraries.Common.Extensions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
///     This class represents a upload which can be interrupted and then can be resumed at a later stage.
/// </summary>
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
        // With true, a hash mismatch throws ApplicationException instead of parsing damaged data.
        var toDecode = LoadFromDisk(true);
        if (!toDecode.IsNullOrEmpty())
        {
            // Positions match ToString: 0 is the type tag, 1 the id and 14 UnZip, and none of
            // these is read back.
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
            UserId = lines[15] ?? "";
            ParentId = lines[16] ?? "";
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
    /// Hides object.ToString, so only calls made through this type, as in Save, use this format.
    /// </summary>
    public new string ToString()
    {
        var result = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}",
            "ResumableUpload",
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
            UserId,
            ParentId);
        return result;
    }
}

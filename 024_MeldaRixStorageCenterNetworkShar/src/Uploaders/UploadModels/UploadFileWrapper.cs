using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using MeldaRix.Extensions.Security.Hashing;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using StorageCenter.EncryptionLibrary;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
/// Writes chunk bytes into the upload file and keeps two append-only logs in the temp directory.
/// upload.info records the index, offset and length of each write. md5.states records a serialized
/// MD5 state at a byte offset, so the whole-file hash can resume without rereading from the start.
/// </summary>
public class UploadFileWrapper
{
    private readonly IAuthService _authService;
    private readonly string _accountId;
    private readonly bool _chunkedFile;
    private readonly int _chunkCount;
    private readonly ulong _chunkFileSetId;
    private readonly long _lastChunkSize;
    private readonly ILogger<UploadFileWrapper> _logger;
    private readonly bool _streamEncrypt;
    private readonly string _tempDir;

    private readonly string _uploadId;
    private readonly string _basePath;

    public long FileSize { get; private set; }

    public string FileName { get; private set; }

    /// <summary>
    /// Plain concatenation, so TargetPath and the temp directory must end with a separator.
    /// </summary>
    public string FilePath => (TargetPath.IsNullOrEmpty() ? _tempDir : TargetPath) + FileName;

    /// <summary>
    /// Also serves as the lock key for the file and its logs.
    /// </summary>
    public string S3Key => $"{_accountId}/{Path.GetFileNameWithoutExtension(FileName)}";

    public string TargetPath { get; set; }


    public UploadFileWrapper(ResumableUploadBase job)
    {
        _logger = new SzcLogger<UploadFileWrapper>();
        _authService = new AuthService();

        _uploadId = job.UploadId;
        _tempDir = job.TempDir;

        _streamEncrypt = job.StreamEncrypt;
        _chunkedFile = job.ChunkedFile;
        _chunkCount = job.ChunkCount;
        _lastChunkSize = job.LastChunkSize;
        _chunkFileSetId = job.ChunkFileSetId;

        var uploadSize = job.FileSize;
        FileSize = uploadSize;

        FileName = job.NewFileName;

        // initialize the file in case the first chunk fails
        if (!File.Exists(FilePath))
        {
            using var fileStream = new FileStream(FilePath, FileMode.Create);
            fileStream.Close();
        }
    }

    /// <summary>
    /// Writes at an absolute offset, so chunks may arrive in any order. Progress is logged only
    /// after the bytes are written, and outside impersonation.
    /// </summary>
    public void WriteBytes(byte[] buffer, long offset, int uploadIndex)
    {
        _authService.RunImpersonated(() =>
        {
            lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
            {
                using (var outFile = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    outFile.Seek(offset, SeekOrigin.Begin);
                    outFile.Write(buffer, 0, buffer.Length);
                }

                KeyLevelSafeCache.RemoveLockerFor(S3Key);
            }
        });

        SaveUploadProgressInfo(uploadIndex, offset, buffer.Length);
    }

    /// <summary>
    /// This method works with Chunk-based threaded uploads only.
    /// Recalculates the current hash for the file by using the md5 state at the last byte offset,
    /// reads any data in the file beyond the scope of the last state that was stored.
    /// If we're returning a different part number than the last part that was retrieved, then we
    /// attempt to use the state from the part number that was requested.
    /// </summary>
    /// <param name="fileData">The byte array of the current upload chunk.</param>
    /// <param name="offset">The start position of the chunk of uploaded data.</param>
    /// <param name="uploadIndex">The index of the current upload chunk. Thread # of upload connection on the client.</param>
    /// <param name="numberOfUploadThreads">The total number of connections we're expecting on the client.</param>
    public void UpdateRunningHash(byte[] fileData, long offset, int uploadIndex, int numberOfUploadThreads = 1)
    {
        var md5 = new MD5Managed();

        // Offset 0 starts a fresh hash and rewrites md5.states, dropping states left from any
        // earlier attempt.
        if (offset == 0)
        {
            md5.Initialize();
            HashAndSave(offset, md5, fileData, uploadIndex);
            return;
        }

        var states = LoadMD5States().ToList();
        // Nothing to resume from; ComputeFinalHash will throw later if no state is ever saved.
        if (states.Count == 0)
        {
            return;
        }


        // The closest saved state that ends at or before this chunk's start.
        var prevState = states.Where(m => m.ByteOffset <= offset).OrderBy(m => m.ByteOffset).LastOrDefault();
        md5.FromString(prevState.State);

        var count = offset - prevState.ByteOffset;

        // This chunk begins exactly where a saved state ends, so it is hashed directly.
        if (count == 0)
        {
            HashAndSave(offset, md5, fileData, uploadIndex);
            return;
        }

        // Determine if this chunk is supposed to produce an md5 state.
        if (uploadIndex % numberOfUploadThreads != 0)
        {
            // should not produce state, but we're understanding it was requested out of order.
            return;
        }

        // additional bytes may be needed to be read in order to calculate the md5 up to our requested position
        var lastInfo = GetLastConsecutiveUploadChunk(LoadUploadProgressInfo().Where(i => i.Index <= uploadIndex));


        // this shouldn't happen but we can still recover.
        if (lastInfo.Index <= prevState.Index)
        {
            // should not happen, but we know we have the data up through our required index.
            return;
        }

        var fileOffset = prevState.ByteOffset;
        // Bytes from the end of the saved state through the end of lastInfo's write.
        count = lastInfo.ByteOffset + lastInfo.Length - prevState.ByteOffset;
        if (count == 0)
        {
            // should not happen, but we're understanding it was requested out of order.
            return;
        }

        // Saving with this chunk's data is only valid when the run reaches the index just before
        // it.
        var saveState = lastInfo.Index == uploadIndex - 1;
        if (!_chunkedFile)
            ComputeRunningHash(fileOffset, count, md5);

        // if we read up to the current index, we should save the state at the final count value calculated
        if (saveState)
        {
            HashAndSave(offset, md5, fileData, uploadIndex);
        }
        else
        {
            // we generated the hash from the last known state all the way to the end of the written data,
            // but we know we're missing bytes in between, so don't save the additional computation since it will be lost anyway
            SaveMD5State(lastInfo.Index, fileOffset + count, md5.ToString());
        }
    }

    /// <summary>
    /// An empty upload returns the MD5 of zero bytes without needing any state. Otherwise hashing
    /// resumes from the furthest state and reads the rest of FilePath up to FileSize. Throws if no
    /// state exists.
    /// </summary>
    public string ComputeFinalHash()
    {
        var md5 = new MD5Managed();

        if (FileSize == 0)
        {
            md5.Initialize();
            return Utils.BytesToHex(md5.HashFinal());
        }

        var states = LoadMD5States().ToList();
        if (states.Count == 0)
        {
            throw new ApplicationException("The running hash has not been initialized!");
        }

        var lastState = states.OrderBy(m => m.ByteOffset).LastOrDefault();
        md5.FromString(lastState.State);

        var count = FileSize - lastState.ByteOffset;

        if (count > 0)
        {
            if (!_chunkedFile)
                ComputeRunningHash(lastState.ByteOffset, count, md5);
        }

        var finalHash = Utils.BytesToHex(md5.HashFinal());

        return finalHash;
    }


    /// <summary>
    /// Empty lines are skipped, and a malformed line throws from FromString. Results are ordered by
    /// Index.
    /// </summary>
    public IEnumerable<UploadProgressInfo> LoadUploadProgressInfo()
    {
        var path = _tempDir + "upload.info";
        var items = new List<UploadProgressInfo>();
        lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
        {
            if (File.Exists(path))
            {
                using var reader = new StreamReader(path);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.IsNullOrEmpty())
                        continue;

                    var info = UploadProgressInfo.FromString(line);
                    if (info != null)
                        items.Add(info);
                }
            }

            KeyLevelSafeCache.RemoveLockerFor(S3Key);
        }

        return items.OrderBy(i => i.Index);
    }

    public long GetFileSize()
    {
        // A zero-byte upload short-circuits without touching the file.
        if (FileSize == 0)
            return 0;
        return new FileInfo(FilePath).Length;
    }

    private void HashAndSave(long offset, MD5Managed md5, byte[] fileData, int uploadIndex)
    {
        md5.HashCore(fileData, 0, fileData.Length);

        // The new state ends at offset plus length. A chunk at offset 0 truncates the state log.
        SaveMD5State(uploadIndex, offset + fileData.Length, md5.ToString(), offset == 0);
    }

    private void ComputeRunningHash(long originalFileOffset, long count, MD5Managed md5)
    {
        ComputeRunningHashHelper(FilePath, originalFileOffset, count, md5);
    }

    private static void ComputeRunningHashHelper(string filePath, long offset, long count, MD5Managed md5)
    {
        using var tempFile =
            new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        tempFile.Seek(offset, SeekOrigin.Begin);

        // Clamp to the bytes actually on disk. For example, offset 100, count 50 and a 120-byte
        // file read 20 bytes.
        if (count + offset > tempFile.Length)
            count = tempFile.Length - offset;

        do
        {
            // Reads at most 64 KiB per pass; the last pass uses an exact-size buffer.
            var buffer = new byte[65536];

            if (count < buffer.Length)
                buffer = new byte[count];

            var bytesRead = tempFile.Read(buffer, 0, buffer.Length);

            if (bytesRead > 0)
                md5.HashCore(buffer, 0, bytesRead);

            count -= bytesRead;
        } while (count > 0);
    }

    private IEnumerable<MD5State> LoadMD5States()
    {
        var path = _tempDir + "md5.states";
        var states = new List<MD5State>();

        lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
        {
            if (File.Exists(path))
            {
                using var reader = new StreamReader(path);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.IsNullOrEmpty())
                        continue;
                    var state = MD5State.FromString(line);
                    if (state != null)
                        states.Add(state);
                }
            }

            KeyLevelSafeCache.RemoveLockerFor(S3Key);
        }

        return states.OrderBy(i => i.ByteOffset);
    }

    private void SaveMD5State(int index, long byteOffset, string state, bool clearAllStates = false)
    {
        var path = _tempDir + "md5.states";
        var append = true;
        if (clearAllStates)
            append = false;

        lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
        {
            var mdState = new MD5State { Index = index, ByteOffset = byteOffset, State = state, TimestampInTicks = DateTime.Now.Ticks };
            using (var sw = new StreamWriter(path, append))
            {
                sw.WriteLine(mdState.ToString());
            }

            KeyLevelSafeCache.RemoveLockerFor(S3Key);
        }
    }

    private void SaveUploadProgressInfo(int index, long byteOffset, long length)
    {
        lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
        {
            var info = new UploadProgressInfo { Index = index, ByteOffset = byteOffset, Length = length, TimestampInTicks = DateTime.Now.Ticks };

            using (var sw = new StreamWriter(_tempDir + "upload.info", true))
            {
                sw.WriteLine(info.ToString());
            }

            KeyLevelSafeCache.RemoveLockerFor(S3Key);
        }
    }

    /// <summary>
    /// Walks indexes in order from the first entry and stops at the first gap. A repeated index
    /// also stops the walk, and an empty list throws from First.
    /// </summary>
    private static UploadProgressInfo GetLastConsecutiveUploadChunk(IEnumerable<UploadProgressInfo> list, bool ascending = true)
    {
        int inc = ascending ? 1 : -1;

        list = inc == -1 ? list.OrderByDescending(x => x.Index) : list.OrderBy(x => x.Index);
        var oldValue = list.First();

        var isFirst = true;
        foreach (var x in list)
        {
            if (isFirst)
            {
                isFirst = false;
                continue;
            }

            if (oldValue.Index + inc == x.Index)
            {
                oldValue = x;
                continue;
            }

            break;
        }

        return oldValue;
    }
}

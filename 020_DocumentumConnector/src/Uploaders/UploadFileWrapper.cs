using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using MeldaRix.Api.Client.Models;
using DocumentumConnector.Util;
using MeldaRix.Api.Common;
using MeldaRix.Extensions.Security.Hashing;
using MeldaRix.Libraries.Common.Extensions;
using StorageCenter.EncryptionLibrary;
using File = System.IO.File;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// Wrapper class for accessing and writing to uploaded files.
    /// By default assumes that the file is in one chunk, but is able to track async chunked file parts
    /// </summary>
    public class UploadFileWrapper
    {
        /// <summary>
        /// Never assigned in the code shown; paths here are built from the temp directory only.
        /// </summary>
        private readonly string _basePath;  // Base path is mapping to storage root path
        private readonly string _accountId;
        private readonly bool _chunkedFile;
        private readonly string _tempDir;

        public long FileSize { get; }
        public string FileName { get; }

        /// <summary>
        /// The temp directory string is concatenated directly with the file name, so TempDir must
        /// already end with a separator.
        /// </summary>
        public string FilePath
        {
            get { return _tempDir + FileName; }
            // ReSharper disable once ValueParameterNotUsed
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns the Storage Center S3 (Lock) Key
        /// The underlying file name is stored without an extension, so we need to exclude it from the key
        /// </summary>
        public string S3Key => _accountId + "/" + Path.GetFileNameWithoutExtension(FileName);

        public UploadFileWrapper(ResumableUploadBase job)
        {
            _tempDir = job.TempDir;
            _chunkedFile = job.ChunkedFile;
            FileSize = job.FileSize;
            FileName = job.NewFileName;
            // Every chunk constructs its own wrapper, so the file is created only when it does not
            // exist yet, keeping data written by earlier chunks.
            if (!File.Exists(FilePath))
            {
                // Pre-initialize the file to avoid any file lock conflicts with different chunked parts
                new FileStream(FilePath, FileMode.Create).Close();
            }
        }

        /// <summary>
        /// Reads the uploaded file stream and then updates the running MD5 and stores the file in the file system
        /// </summary>
        public void WriteBytes(byte[] buffer, long offset, int uploadIndex)
        {
            // All writers to this upload share one lock keyed by S3Key, so parallel chunks cannot
            // interleave their seek and write.
            lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
            {
                using (var stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    // Chunks may arrive in any order; seeking past the current end grows the file
                    // and leaves a gap for the missing chunk. For example, writing 100 bytes at
                    // offset 300 into a 0-byte file gives a 400-byte file.
                    stream.Seek(offset, SeekOrigin.Begin);
                    stream.Write(buffer, 0, buffer.Length);
                }
                KeyLevelSafeCache.RemoveLockerFor(S3Key);
            }

            // Progress is recorded after the data is on disk, so a listed chunk is always already
            // present in the file.
            SaveUploadProgressInfo(uploadIndex, offset, buffer.Length);
        }

        /// <summary>
        /// Calculates the Hash of the whole file, even if the file has been split into chunks
        /// This is done using a running MD5 calculation
        /// </summary>
        public void UpdateRunningHash(byte[] fileData, long offset, int uploadIndex, int numberOfUploadThreads = 1)
        {
            var md5 = new MD5Managed();
            if (offset == 0)
            {
                md5.Initialize();
                HashAndSave(offset, md5, fileData, uploadIndex);
                return;
            }

            var md5StateList = LoadMD5States().ToList();
            // If the first chunk has not been hashed yet, nothing can be chained, so this chunk is
            // skipped. Its bytes are then picked up later from the file.
            if (md5StateList.Count == 0) return;  // we need a state to proceed

            // At least one state is at or below any positive offset once offset 0 is saved, so
            // this is not null in practice.
            var currentMd5State = md5StateList.Where(m => m.ByteOffset <= offset).OrderBy(m => m.ByteOffset).LastOrDefault();
            md5.FromString(currentMd5State.State);

            var byteDelta = offset - currentMd5State.ByteOffset;
            // The new chunk starts exactly where the saved state ends, so its buffer can be hashed
            // directly without reading the file.
            if (byteDelta == 0 )
            {
                HashAndSave(offset, md5, fileData, uploadIndex);
                return;
            }

            //if there are multiple upload threads, we need to wait until all chunks of the stream have been written into the file before proceeding
            //in order to do that, we check if we can proceed only after the highest possible chunk of the byte stream has been written into the file
            if (uploadIndex % numberOfUploadThreads != 0)
            {
                return;  // do nothing with the file, because it does not have all of the byte stream chunks written into it
            }

            // Only chunks up to this index are counted, and the run stops at the first gap in
            // indexes, so bytes after a hole are never hashed.
            var lastMaxUploadChunk = GetLastConsecutiveUploadChunk(LoadUploadProgressInfo()
                    .Where(i => i.Index <= uploadIndex));

            if (lastMaxUploadChunk.Index <= currentMd5State.Index)
            {
                // This means the chunks are being received out of order and we do hold the last state
                return;
            }

            var nextMd5HashLastIndex = lastMaxUploadChunk.Index;
            var nextMd5HashOffsetStart = currentMd5State.ByteOffset;
            // The span to hash runs from the end of the saved state to the end of the last
            // consecutive chunk. For example, a state at 1000 and a chunk at 3000 of length 500
            // give 2500 bytes.
            byteDelta = lastMaxUploadChunk.ByteOffset + lastMaxUploadChunk.Length - currentMd5State.ByteOffset;

            if (byteDelta == 0)
            {
                // if the original stream is out of order, and everything that is available has already been hashed
                if (DocumentumConnector.Util.Configuration.EnableExtendedLogging)
                {
                    Trace.WriteLine(string.Format("ByteDelta is zero, which means that we're out of synch... waiting until there is a valid chunk to hash.  Current byte offset [{0}] Last Hash Byte Offset [{1}] Last Hash [{2}]",
                        offset, currentMd5State.ByteOffset, currentMd5State.State));
                }
                return;  // This means the chunks are being received out of order and we do hold the last state
            }

            // When the run reaches the chunk just before this one, this chunk's buffer is appended
            // and saved as a new state instead of rereading it.
            var isLastHash = nextMd5HashLastIndex == uploadIndex - 1;
            if (DocumentumConnector.Util.Configuration.EnableExtendedLogging)
            {
                Trace.WriteLine(string.Format("Next Upload Chunk Index [{0}]  IsLastHash [{1}]", uploadIndex, isLastHash));
            }
            // For chunked files the bytes in the file are not hashed here, so the state moves
            // forward only through directly hashed buffers.
            if (!_chunkedFile)
            {
                if (DocumentumConnector.Util.Configuration.EnableExtendedLogging)
                {
                    Trace.WriteLine(string.Format("Computing Running Hash... Current byte offset [{0}] Last hash byte offset [{1}] ByteDelta [{2}]",
                        offset, nextMd5HashOffsetStart, byteDelta));
                }
                ComputeRunningHash(nextMd5HashOffsetStart, byteDelta, md5);
            }
            else
            {
                return;  // the skipped bytes were not hashed, so no state can be advanced past them
            }

            if (isLastHash)
            {
                HashAndSave(offset, md5, fileData, uploadIndex);
                return;
            }
            // The saved state ends at the last consecutive byte, so the next call continues from
            // there.
            SaveMD5State(nextMd5HashLastIndex, nextMd5HashOffsetStart + byteDelta, md5.ToString());
        }

        public string ComputeFinalHash()
        {
            var md5 = new MD5Managed();
            // An empty file never writes a chunk, so no state exists; this returns the MD5 of zero
            // bytes.
            if (FileSize == 0)  // We have an empty file!
            {
                md5.Initialize();
                return Utils.BytesToHex(md5.HashFinal());
            }

            var md5StateList = LoadMD5States().ToList();
            if (md5StateList.Count == 0)
            {
                throw new ApplicationException("The running hash has not been initialized!");
            }

            var md5State = md5StateList.OrderBy(m => m.ByteOffset).LastOrDefault();  // Load the md5 state (highest byte offset is the final hash)
            md5.FromString(md5State.State);  // Load MD5 object from serialized MD5State

            // Any bytes after the last saved state are read back from the file to finish the hash.
            var numBytes = FileSize - md5State.ByteOffset;

            if (numBytes > 0 && !_chunkedFile)
            {
                if (DocumentumConnector.Util.Configuration.EnableExtendedLogging)
                {
                    Trace.WriteLine(string.Format("Computing FINAL Hash File Size [{0}] Last hash byte offset [{1}] NumBytes [{2}]",
                        FileSize, md5State.ByteOffset, numBytes));
                }

                // This is a rare case where we have a file that is at least 1 chunk, but the last chunk contains
                // All 0's and is thus ignored.  The file then completes and we need to finish the calculation
                // With a bit of extra processing
                ComputeRunningHash(md5State.ByteOffset, numBytes, md5);
            }
            return Utils.BytesToHex(md5.HashFinal());
        }

        public IEnumerable<UploadProgressInfo> LoadUploadProgressInfo()
        {
            // A text file of "index|offset|length|ticks" lines, one appended per written chunk.
            var path = _tempDir + "upload.info";
            var allItems = new List<UploadProgressInfo>();

            lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
            {
                if (File.Exists(path))
                {
                    using (var reader = new StreamReader(path))
                    {
                        String line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.IsNullOrEmpty()) continue;
                            var uploadProgress = UploadProgressInfo.FromString(line);
                            if (uploadProgress != null) allItems.Add(uploadProgress);
                        }
                    }
                }
                KeyLevelSafeCache.RemoveLockerFor(S3Key);
            }
            // Sorted by index for GetLastConsecutiveUploadChunk.
            return allItems.OrderBy(i => i.Index);
        }

        public long GetFileSize()
        {
            // Returns 0 without touching the disk when the declared size is 0.
            if (FileSize == 0)  // We have an empty file!
            {
                return 0;
            }

            return new FileInfo(FilePath).Length;
        }

        #region Private Hashing Functions

        private void HashAndSave(long offset, MD5Managed md5, byte[] fileData, int uploadIndex)
        {
            // Calculate the hash by adding the bytes of the streaming data to the MD5 state
            md5.HashCore(fileData, 0, fileData.Length);
            SaveMD5State(uploadIndex, offset + fileData.Length, md5.ToString(), offset == 0);   // Always save the state after hashing
        }

        private void ComputeRunningHash(long originalFileOffset, long count, MD5Managed md5)
        {
            ComputeRunningHashHelper(FilePath, originalFileOffset, count, md5);
        }

        private static void ComputeRunningHashHelper(string filePath, long offset, long count, MD5Managed md5)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                // The count is clipped to the real file length, so a file shorter than expected
                // hashes only the bytes it has.
                if (count + offset > fs.Length)
                {
                    count = fs.Length - offset;
                }

                do
                {
                    // This handles the case that we have a pending byte count that is less than the byte buffer of maxDataSize.  
                    // This will cause an IndexOutOfBounds exception in the FS.Read call, so we turn the buffer to the necessary size
                    var buffer = new byte[64 * 1024];
                    // The last read is sized to the bytes left, so no bytes past the requested
                    // span are hashed.
                    if (count < buffer.Length) buffer = new byte[count];  // Need to clip the excess if there will not need to be another loop
                    var readBytes = fs.Read(buffer, 0, buffer.Length);
                    if (readBytes > 0)
                    {
                        md5.HashCore(buffer, 0, readBytes);
                    }
                    // A zero-byte read at end of file leaves count unchanged. The loop only ends
                    // because count was clipped to the file length above.
                    count -= readBytes;
                } while (count > 0);
            }
        }

        private IEnumerable<MD5State> LoadMD5States()
        {
            var path = _tempDir + "md5.states";
            var allItems = new List<MD5State>();

            lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
            {
                if (File.Exists(path))
                {
                    using (var reader = new StreamReader(path))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.IsNullOrEmpty()) continue;
                            var m = MD5State.FromString(line);
                            if (m != null) allItems.Add(m);
                        }
                    }
                }
                KeyLevelSafeCache.RemoveLockerFor(S3Key);
            }
            return allItems.OrderBy(i => i.ByteOffset);
        }

        private void SaveMD5State(int index, long byteOffset, string state, bool clearAllStates = false)
        {
            var path = _tempDir + "md5.states";

            MD5State mss;
            var appendData = true;
            if (clearAllStates)
            {
                // The first chunk's state replaces the whole file, so states from an earlier
                // attempt cannot be chained.
                appendData = false;  // Overwrite existing state files if we are creating a new state file
            }

            lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
            {
                mss = new MD5State { Index = index, ByteOffset = byteOffset, State = state, TimestampInTicks = DateTime.Now.Ticks };
                using (var writer = new StreamWriter(path, appendData))
                {
                    writer.WriteLine(mss.ToString());
                }
                if (DocumentumConnector.Util.Configuration.EnableExtendedLogging)
                {
                    Trace.WriteLine(string.Format("Saving State: Index [{0}]  byteOffset [{1}]  State [{2}]", index, byteOffset, state));
                }
                KeyLevelSafeCache.RemoveLockerFor(S3Key);
            }
        }

        /// <summary>
        /// Saves the currently written chunk index, plus byte offset and length
        /// This is used if the transfer is interrupted so the uploader knows where to resume from.
        /// </summary>
        private void SaveUploadProgressInfo(int index, long byteOffset, long length)
        {
            lock (KeyLevelSafeCache.ObtainLockerFor(S3Key))
            {
                var uploadInfo = new UploadProgressInfo { Index = index, ByteOffset = byteOffset, Length = length, TimestampInTicks = DateTime.Now.Ticks };
                using (var writer = new StreamWriter((_tempDir + "upload.info"), true))
                {
                    writer.WriteLine(uploadInfo.ToString());
                }
                KeyLevelSafeCache.RemoveLockerFor(S3Key);
            }
        }

        /// <summary>
        /// Returns the last chunk of the unbroken run of chunk indexes that starts with the first chunk
        /// </summary>
        private static UploadProgressInfo GetLastConsecutiveUploadChunk(IEnumerable<UploadProgressInfo> list, bool ascending = true)
        {
            var step = ascending ? 1 : -1;
            list = step == -1 ? list.OrderByDescending(x => x.Index) : list.OrderBy(x => x.Index);
            // Throws on an empty list; callers must have at least one progress entry. Duplicate
            // indexes end the run at the duplicate.
            var lastChunk = list.First();
            var isFirst = true;
            foreach (var chunk in list)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else if (lastChunk.Index + step == chunk.Index)
                {
                    lastChunk = chunk;
                }
                else
                {
                    return lastChunk;
                }
            }
            return lastChunk;
        }

        #endregion Private Functions
    }
}

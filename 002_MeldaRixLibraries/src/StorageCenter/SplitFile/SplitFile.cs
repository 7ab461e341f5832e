using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StorageCenter.EncryptionLibrary.Model;

namespace MeldaRix.Libraries.StorageCenter.SplitFile;

//
// SplitFile
//
// Provides C# implementation of SplitFile splitters and joiners for classic .NET
//
public class SplitFile
{
    private SplitFile() {} // Never instantiate. These are static methods.

    /// <summary>
    /// True only if the first 40 bytes pass every check in FromByteArray: magic, CRC and the field
    /// sanity checks. If the file is shorter than 40 bytes, the rest of the buffer stays zero and
    /// is judged as read. A missing file throws from the FileStream constructor.
    /// </summary>
    public static bool IsSplitFile(string filename)
    {
        var f = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[SplitFileHeader.HeaderSize];
        using (f)
        {
            f.Read(header, 0, header.Length);

            var h = SplitFileHeader.FromByteArray(header, 0);
            return (h != null);
        }
    }

    /// <summary>
    /// Compares only the first 8 bytes. Unlike IsSplitFile it skips the CRC, so a header with
    /// damaged fields still returns true.
    /// </summary>
    public static bool HasMagicConstant(string filename)
    {
        var f = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[SplitFileHeader.HeaderSize];
        using (f)
        {
            f.Read(header, 0, header.Length);

            return SplitFileHeader.MatchesMagicConstant(header, 0);
        }
    }

    /// <summary>
    /// The upper bits come from UTC ticks with the low 31 bits cleared, and the low 31 bits are
    /// random. 2^31 ticks of 100 ns is about 214.7 s, so ids made within that window share the
    /// upper part.
    /// </summary>
    public static ulong GenerateChunkFileSetId()
    {
        // Get current ticks
        long a = DateTime.UtcNow.Ticks;

        // Only keep the upper bits
        a = a & ~0x7FFFFFFFL;

        // Next(int.MaxValue) returns 0..2^31-2, which fits in the 31 cleared bits and never
        // touches the tick bits.
        var rand = new Random();
        // Set lower 31 bits with random
        ulong b = (ulong)a | ((ulong)rand.Next(int.MaxValue));
        return (b);
    }

    ///<summary>
    /// Splits inputFilename into chunks of size chunkSize and stores the resulting files.
    ///  as outputFilenamePattern.
    /// outputFilenamePattern should include a # in its filename for the chunk number and
    /// a * for the total number of chunks. They will be substituted.
    /// <returns> Returns the names of the output files. </returns>
    /// </summary> 
    public static string[] Split(string inputFilename, uint chunkSize, string outputFilenamePattern)
    {
        // Names are added in chunk order, so index i of the result is chunk i.
        ArrayList outputFilenames = new ArrayList();
        var inFile = new FileStream(inputFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

        using (inFile)
        {
            var totalFileSize = inFile.Length;
            var remainingFileSize = totalFileSize;
            // Zero-based in the header, while '#' in the file name gets chunkNumber + 1.
            int chunkNumber = 0;

            // Counted up front because every header and every name carries the total. An empty
            // input gives 0, the loop never runs, and an empty array is returned with no files
            // written.
            var totalChunks = CountChunks(inFile.Length, chunkSize);
            var fileSetId = GenerateChunkFileSetId();

            //
            // Split into outputs
            //

            while (remainingFileSize > 0)
            {
                // Make sure this output file has a header
                var header = new SplitFileHeader();
                // Clip this chunk to stay within file
                long chunkActualSize = Math.Min(remainingFileSize, chunkSize - SplitFileHeader.HeaderSize);

                // The cast keeps only the low 16 bits, so a set of more than 65535 chunks cannot
                // be represented.
                header.ChunkNumber = (ushort)chunkNumber;
                // Payload length only. The file on disk is ChunkSize + HeaderSize bytes.
                header.ChunkSize = (uint)chunkActualSize;
                header.FileSetId = fileSetId;
                header.TotalChunks = (ushort)totalChunks;
                header.TotalFileSize = (ulong)totalFileSize;

                //
                // Produce output filename
                //
                string outputFilename = outputFilenamePattern
                    .Replace("#", (chunkNumber + 1).ToString())
                    .Replace("*", totalChunks.ToString());

                //
                // Write chunk as a file
                //
                FileStream outFile = new FileStream(outputFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                // Each output is closed before the next one is opened. The input stream keeps its
                // position across chunks.
                using (outFile)
                {
                    // Write the header to the output
                    var headerBytes = new byte[SplitFileHeader.HeaderSize];
                    // chunkSize counts the header as well, and it must exceed HeaderSize for a
                    // chunk to carry any payload. For example, chunkSize 1,000,040 gives at most
                    // 1,000,000 payload bytes per file.
                    header.ToByteArray(headerBytes, 0);
                    outFile.Write(headerBytes, 0, headerBytes.Length);

                    // Write our chunk to the output file
                    remainingFileSize -= CopyBytes(inFile, outFile, chunkActualSize);
                }

                //
                // Track output files
                //
                outputFilenames.Add(outputFilename);
                chunkNumber++;
            }
        }

        return ((string[])outputFilenames.ToArray(typeof(string)));
    }

    /// <summary>
    /// Ceiling of fileSize / (chunkSize - HeaderSize), done by repeated subtraction. For example,
    /// fileSize 250 and chunkSize 140 give a 100-byte payload and 3 chunks. A fileSize of 0 or less
    /// gives 0.
    /// </summary>
    public static int CountChunks(long fileSize, uint chunkSize)
    {
        int chunkCount = 0;
        while (fileSize > 0)
        {
            fileSize -= (chunkSize - SplitFileHeader.HeaderSize);
            chunkCount++;
        }

        return (chunkCount);
    }

    /// <summary>
    /// Payload size of the final chunk. For example, 250 and 140 give 50. An exact multiple such as
    /// 200 gives 100, not 0, because the loop uses &gt;. A fileSize of 0 gives 0.
    /// </summary>
    public static long GetLastChunkSize(long fileSize, uint chunkSize)
    {
        long r = fileSize;
        long perChunkSize = (chunkSize - SplitFileHeader.HeaderSize);
        while (r > perChunkSize)
        {
            r -= perChunkSize;
        }
        return r;
    }

    ///<summary>
    ///  Reconstructs a file from its chunks, retrieving them from pieceFilenames, and outputting the
    ///  reconstructed file to outputFilename.
    /// 
    ///  This method expects the pieceFilenames list to be ordered by ChunkNumber (which winds up being
    ///  the filename order anyway). It will not rearrange the filenames for you, because you may have 
    ///  reasons not to want them automatically sorted.
    /// 
    ///  At this moment, this method requires all the chunk files to be supplied -- it will not simulate
    ///  filling in blanks with zeroes. Since the headers keep track of file and chunk size, this would
    ///  be possible, but none of my requirements need it right now, so it's not implemented at this time.
    /// 
    ///  <returns> Returns the size of the reconstucted output file in bytes. </returns>
    ///</summary>
    public static ulong Reconstruct(string[] pieceFilenames, string outputFilename)
    {
        // Sum of header ChunkSize values, which equals the bytes written to the output.
        ulong totalBytesReconstructed = 0;

        //
        // Check the supplied piece filenames list to see if it makes sense as a multi-part file
        //
        string[] chunksFoundByChunkIndex = new string[pieceFilenames.Length];
        for (var i = 0; i < chunksFoundByChunkIndex.Length; i++)
        {
            // An empty string marks a chunk not yet seen. The array length is the number of names
            // passed in, so each TotalChunks must equal that count.
            chunksFoundByChunkIndex[i] = "";
        }

        // Parse header
        byte[] headerBytes = new byte[SplitFileHeader.HeaderSize];

        //
        // Reconstructed file consists of chunks from this same source file set.
        //
        ulong sourceFileSetId = 0;
        var sourceFileSetIdSet = false;


        // First pass: every piece is checked by its header alone. Nothing is created or written
        // until all pieces pass, so a bad set throws before the output file is touched.
        foreach (var currentChunkFilename in pieceFilenames)
        {
            //
            // Open current file based on list of filenames to reconstruct
            //
            FileStream inFile = new FileStream(currentChunkFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Taken before reading, for the exact-size check below.
            long inFileSize = inFile.Length;

            SplitFileHeader? fileheader = null;

            // Read header from file
            if (inFileSize > SplitFileHeader.HeaderSize)
            {
                // Only a file longer than the header is read. A file of exactly 40 bytes, with no
                // payload, is treated like an empty one and rejected. Split never writes such a
                // file.
                inFile.Read(headerBytes, 0, SplitFileHeader.HeaderSize);
            }
            else
            {
                // Clear the array then if the file is empty
                Array.Clear(headerBytes, 0, headerBytes.Length);
            }

            // Closed here because the second pass reopens the pieces in chunk order.
            inFile.Close();

            // Get a SplitFileHeader object from the read bytes
            fileheader = SplitFileHeader.FromByteArray(headerBytes);

            // A null header covers a short buffer, wrong magic, a CRC mismatch, and the number or
            // size sanity checks.
            if (fileheader == null)
            {
                throw new System.InvalidOperationException("File " + currentChunkFilename + "' is not part of a split file set.");
            }

            //
            // Use the header that we just read to verify that this is a valid Chunk for us
            //

            if (sourceFileSetIdSet == false)
            {
                //
                // First chunk, so we don't know the FileSetId yet
                //
                sourceFileSetId = fileheader.FileSetId;
            }

            if (fileheader.FileSetId != sourceFileSetId)
            {
                throw new System.InvalidOperationException("File '" + currentChunkFilename +
                                                           "' does not belong to the same file set as the others.");
            }

            // Too many names or too few both end here.
            if (fileheader.TotalChunks != chunksFoundByChunkIndex.Length)
            {
                throw new System.InvalidOperationException("Not enough parts were provided to reconstruct this file.");
            }

            // Keeps ChunkNumber usable as an index into the array.
            if (fileheader.ChunkNumber < 0 || fileheader.ChunkNumber >= chunksFoundByChunkIndex.Length)
            {
                throw new System.InvalidOperationException("File '" + currentChunkFilename + "' has an invalid chunk number.");
            }

            // Exact match, so a piece with extra trailing bytes is rejected as well as a short
            // one.
            if (fileheader.ChunkSize + SplitFileHeader.HeaderSize != inFileSize)
            {
                // For now, we require file to exactly match chunk size
                throw new System.InvalidOperationException("Piece '" + currentChunkFilename + "' appears to be truncated.");
            }

            // A filled slot means an earlier piece carried the same ChunkNumber.
            if (chunksFoundByChunkIndex[fileheader.ChunkNumber] != "")
            {
                throw new System.InvalidOperationException("Chunk '" + fileheader.ChunkNumber + "' is repeated.");
            }

            // Mark this chunk as being present and having been checked
            chunksFoundByChunkIndex[fileheader.ChunkNumber] = currentChunkFilename;
        }

        // Make sure all chunks were represented in the input list        
        for (var i = 0; i < chunksFoundByChunkIndex.Length; i++)
        {
            if (chunksFoundByChunkIndex[i] == "")
            {
                throw new System.InvalidOperationException("Chunk '" + i + "' is missing.");
            }
        }

        //
        // Enough checks have been performed to confirm that pieceFilenames list is valid enough for
        // us to proceed with reassembling the file.
        //

        //
        // Create an output file
        //
        var outFile = new FileStream(outputFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

        // FileMode.Create truncates any existing output.
        using (outFile)
        {
            //
            // Read each chunk, appending chunk content to the output file
            //
            for (var i = 0; i < chunksFoundByChunkIndex.Length; i++)
            {
                // Pieces are read by ChunkNumber, not by their position in pieceFilenames.
                var inF = new FileStream(chunksFoundByChunkIndex[i], FileMode.Open, FileAccess.Read, FileShare.Read);

                using (inF)
                {
                    // Read header, ignore, just advance past it
                    headerBytes = new byte[SplitFileHeader.HeaderSize];
                    // The read only moves past the header. ChunkSize is taken from the header
                    // again to know how much payload follows.
                    inF.Read(headerBytes, 0, SplitFileHeader.HeaderSize);

                    // Get a SplitFileHeader object from the read bytes
                    var fh = SplitFileHeader.FromByteArray(headerBytes);

                    // Read remainder of file and append to the output file
                    CopyBytes(inF, outFile, fh.ChunkSize);

                    // Track number of bytes written
                    totalBytesReconstructed += fh.ChunkSize;
                }
            }
        }

        return (totalBytesReconstructed);
    }

    ///<summary>
    /// Copies amount of file from inFile to outFile.
    /// <returns> Bytes Copied </returns>
    /// </summary>
    private static long CopyBytes(FileStream inFile, FileStream outFile, long bytesToCopy)
    {
        //
        // Copy file using a buffer to avoid variable length line breakage
        //

        int bufferSize = 4194304;

        // 4 MiB buffer, allocated once per call, which means once per chunk.
        byte[] buffer = new byte[bufferSize];

        long bytesLeft = 0;
        long remainingBytesToCopy = bytesToCopy;

        while (remainingBytesToCopy > 0)
        {
            // Read may return fewer bytes than requested. The loop keeps going until the requested
            // count has been copied.
            bytesLeft = inFile.Read(buffer, 0, (int)Math.Min(remainingBytesToCopy, bufferSize));
            outFile.Write(buffer, 0, (int)bytesLeft);
            remainingBytesToCopy -= bytesLeft;
        }

        // Returns the requested count. Split subtracts this from its remaining size.
        return (bytesToCopy);
    }




    ///<summary>
    ///  Reconstructs a file from its chunks
    /// 
    ///  This method expects the pieceFilenames list to be ordered by ChunkNumber (which winds up being
    ///  the filename order anyway).
    /// 
    ///  At this moment, this method requires all the chunk files to be supplied -- it will not simulate
    ///  filling in blanks with zeroes. Since the headers keep track of file and chunk size, this would
    ///  be possible, but none of my requirements need it right now, so it's not implemented at this time.
    /// 
    ///  <returns> Returns the size of the reconstucted output file in bytes. </returns>
    ///</summary>
    public static ulong Reconstruct(List<Model.CachedFile> cachedFileList, string outputFilename, IStatusUpdater sendUpdates)
    {
        // Encryption is decided by the first entry and applied to every chunk. An empty list makes
        // First() throw InvalidOperationException.
        bool encrypted = cachedFileList.First().IsEncrypted;
        ulong totalBytesReconstructed = 0;

        //
        // Check the supplied piece filenames list to see if it makes sense as a multi-part file
        //
        var chunksFoundByChunkIndex = new Model.CachedFile[cachedFileList.Count];

        // Parse header
        byte[] headerBytes = new byte[SplitFileHeader.HeaderSize];


        //
        // Reconstructed file consists of chunks from this same source file set.
        //
        ulong sourceFileSetId = 0;


        // First pass: each piece is validated through its header, decrypted if needed, before the
        // output is created.
        foreach (var cachedFile in cachedFileList)
        {
            //
            // Open current file based on list of filenames to reconstruct
            //
            using (var inFile = new FileStream(cachedFile.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                //Decrypt if need be                        
                var encryptionKey =
                    global::StorageCenter.Libraries.Encryption.CreateEncryptionKey(cachedFile.Bucket,
                        PathSelection.SFPathUtils.GetEncrPartFromKey(cachedFile.Key), cachedFile.FilePath);

                // When encrypted, the header is read through the decrypting stream, so the checks
                // see plaintext.
                var inputStream =
                    encrypted
                        ? global::StorageCenter.Libraries.Encryption.GetEncryptionObject(inFile, cachedFile.FilePath, encryptionKey, CryptoStreamMode.Read)
                        : null;

                // Disposing the wrapper or the file stream here also leaves the outer using to
                // close inFile.
                using (var sourceStream = inputStream ?? inFile)
                {
                    var inFileSize = sourceStream.Length;

                    // Read header from file
                    if (inFileSize > SplitFileHeader.HeaderSize)
                    {
                        sourceStream.Read(headerBytes, 0, SplitFileHeader.HeaderSize);
                    }
                    else
                    {
                        // Clear the array then if the file is empty
                        Array.Clear(headerBytes, 0, headerBytes.Length);
                    }

                    // Get a SplitFileHeader object from the read bytes
                    SplitFileHeader? fileheader = SplitFileHeader.FromByteArray(headerBytes);

                    if (fileheader == null)
                    {
                        throw new InvalidOperationException($"File {cachedFile.FilePath}' is not part of a split file set.");
                    }


                    //
                    // Use the header that we just read to verify that this is a valid Chunk for us
                    //

                    sourceFileSetId = fileheader.FileSetId;

                    if (fileheader.FileSetId != sourceFileSetId)
                    {
                        throw new System.InvalidOperationException($"File '{cachedFile.FilePath}' does not belong to the same file set as the others.");
                    }

                    // Must equal the list count, so extra or missing entries both fail here.
                    if (fileheader.TotalChunks != cachedFileList.Count)
                    {
                        throw new System.InvalidOperationException("Not enough parts were provided to reconstruct this file.");
                    }

                    if (fileheader.ChunkNumber < 0 || fileheader.ChunkNumber >= cachedFileList.Count)
                    {
                        throw new System.InvalidOperationException($"File '{cachedFile.FilePath}' has an invalid chunk number.");
                    }

                    // Like the other overload, this check is an exact match. It rejects a piece
                    // shorter or longer than header plus ChunkSize.
                    if (fileheader.ChunkSize + SplitFileHeader.HeaderSize != inFileSize)
                    {
                        // For now, we require file to exactly match chunk size
                        throw new System.InvalidOperationException($"Piece '{cachedFile.FilePath}' appears to be truncated.");
                    }

                    if (chunksFoundByChunkIndex[fileheader.ChunkNumber] != null)
                    {
                        throw new System.InvalidOperationException($"Chunk '{fileheader.ChunkNumber}' is repeated.");
                    }

                    // Mark this chunk as being present and having been checked
                    chunksFoundByChunkIndex[fileheader.ChunkNumber] = cachedFile;
                }
            }
        }

        // Make sure all chunks were represented in the input list        
        for (int i = 0; i < chunksFoundByChunkIndex.Length; i++)
        {
            if (chunksFoundByChunkIndex[i] == null)
            {
                throw new InvalidOperationException($"Chunk '{i}' is missing.");
            }
        }


        // Total payload used for progress reporting: the sum of FileSize minus 40 per chunk. For
        // example, sizes 1040, 1040 and 540 give 2620 - 120 = 2500.
        long totalSizeFromHeader = chunksFoundByChunkIndex.Sum(p => p.FileSize) - (chunksFoundByChunkIndex.Count() * SplitFileHeader.HeaderSize);
        // Running byte count across all chunks, reported against totalSizeFromHeader.
        long inSize = 0;
        //
        // Enough checks have been performed to confirm that pieceFilenames list is valid enough for
        // us to proceed with reassembling the file.
        //

        //
        // Create an output file
        //
        using (var outFile = new FileStream(outputFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            //
            // Read each chunk, appending chunk content to the output file
            //
            foreach (var currentChunk in chunksFoundByChunkIndex)
            {
                // The key is rebuilt per chunk from bucket, key part and path, the same inputs the
                // first pass used.
                var encryptionKey =
                    global::StorageCenter.Libraries.Encryption.CreateEncryptionKey(currentChunk.Bucket, PathSelection.SFPathUtils.GetEncrPartFromKey(currentChunk.Key),
                        currentChunk.FilePath);

                // Reset per chunk, so the first read of every chunk sends an update right away.
                DateTime lastSent = DateTime.MinValue;

                using (var inF = new FileStream(currentChunk.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var inputStream =
                        encrypted
                            ? global::StorageCenter.Libraries.Encryption.GetEncryptionObject(inF, currentChunk.FilePath, encryptionKey, CryptoStreamMode.Read)
                            : null;

                    using (var sourceStream = inputStream ?? inF)
                    {
                        // Read header, ignore, just advance past it
                        headerBytes = new byte[SplitFileHeader.HeaderSize];
                        // The header is read only to get ChunkSize and advance past it. The first
                        // pass has already validated it.
                        sourceStream.Read(headerBytes, 0, SplitFileHeader.HeaderSize);

                        // Get a SplitFileHeader object from the read bytes
                        SplitFileHeader? fh = SplitFileHeader.FromByteArray(headerBytes);

                        //Update, minus 40, the header
                        int bufferSize = 65536;
                        // 64 KiB buffer here, against 4 MiB in CopyBytes.
                        byte[] buffer = new byte[bufferSize];
                        long bytesReadThisPass = 0;

                        for (long bytesLeftToRead = fh.ChunkSize;
                             bytesLeftToRead > 0;
                             bytesLeftToRead -= bytesReadThisPass)
                        {
                            // A short read is allowed. The loop subtracts whatever was actually
                            // returned.
                            bytesReadThisPass = sourceStream.Read(buffer, 0, (int)Math.Min(bytesLeftToRead, bufferSize));
                            outFile.Write(buffer, 0, (int)bytesReadThisPass);
                            inSize += bytesReadThisPass;

                            if (sendUpdates != null)
                            {
                                // Throttled to at most one update per 500 ms within a chunk. Bytes
                                // read in the last moments of a chunk may not be reported until
                                // the next chunk's first update.
                                if (lastSent == DateTime.MinValue || DateTime.Now.Subtract(lastSent) > new TimeSpan(0, 0, 0, 0, 500))
                                {
                                    sendUpdates.Update(inSize, totalSizeFromHeader);
                                    lastSent = DateTime.Now;
                                }
                            }
                        }

                        // Track number of bytes written
                        totalBytesReconstructed += fh.ChunkSize;
                    }
                }
            }
        }

        return (totalBytesReconstructed);
    }
}

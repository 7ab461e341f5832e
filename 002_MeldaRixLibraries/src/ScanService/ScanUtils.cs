/*
 * Helpers for the scan pipeline. They sniff a stream's MIME type through urlmon's
 * FindMimeFromData, and decrypt a stored file, whole or split into chunks, into a temporary plain
 * copy for scanning. They also check a file size against a limit. QueueProcessor calls
 * GetDecryptedFile and deletes the returned file's folder once scanning ends.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using StorageCenter.EncryptionLibrary.Model;

using log4net.Layout;

using Microsoft.Extensions.Logging;

using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.V6Compatibility;

using StorageCenter.Libraries;

namespace MeldaRix.Libraries.ScanService
{
    public static class ScanUtils
    {
        private static readonly ILogger<ScanUtilsLogger> _logger = new SzcLogger<ScanUtilsLogger>();

        /// <summary>
        /// Native content sniffing from urlmon; the string returned through ppwzMimeOut is
        /// allocated by the callee and released by the caller.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
             SetLastError = false)]
        private static extern int FindMimeFromData(
            IntPtr pBC,
            [MarshalAs(UnmanagedType.LPWStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1,
                SizeParamIndex = 3)]
            byte[] pBuffer,
            int cbSize,
            [MarshalAs(UnmanagedType.LPWStr)] string pwzMimeProposed,
            int dwMimeFlags,
            out IntPtr ppwzMimeOut,
            int dwReserved);

        /// <summary>
        /// Sniffs only the start of the stream and then restores its position, so fs must be
        /// seekable. The extension-based guess from MimeTypes.Get is passed as a hint. An exception
        /// leaves the result as unknown/unknown, and a null native pointer makes PtrToStringUni
        /// return null.
        /// </summary>
        public static string GetMimeFromFile(Stream fs, string fileName)
        {
            string mimeType = "unknown/unknown";
            IntPtr outPointer = IntPtr.Zero;
            try
            {
                // A 100-byte stream reads 100 bytes; anything of 256 bytes or more reads 256.
                int cbSize = Convert.ToInt32(fs.Length >= 256 ? 256 : fs.Length);
                // Read the first 256 bytes of the file
                byte[] buffer = new byte[cbSize];
                long oldPos = fs.Position;
                fs.Seek(0, SeekOrigin.Begin);
                fs.Read(buffer, 0, cbSize);
                fs.Seek(oldPos, SeekOrigin.Begin);

                string proposedMimeType = MimeTypes.Get(fileName);
                FindMimeFromData(IntPtr.Zero, null, buffer, cbSize, proposedMimeType, 0, out outPointer, 0);
                mimeType = Marshal.PtrToStringUni(outPointer);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, null);
            }
            finally
            {
                // Make sure we cleanI up the last result after we've read out the value, if it was allocated at all. 
                // https://msdn.microsoft.com/en-us/library/ms775147(v=vs.85).aspx
                if (outPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(outPointer);
                }
            }

            return mimeType;
        }

        /// <summary>
        /// Decrypts the file at path into files\dlp-&lt;GUID&gt;\&lt;name&gt;.decrypt under
        /// StorageLocation and returns its FileInfo. When anything fails, it logs, removes the
        /// temporary folder and returns null. filePath is the logical blob path used to derive the
        /// key parts and, for split files, the chunk names, and bucket feeds the key derivation.
        /// </summary>
        public static FileInfo GetDecryptedFile(FileInfo path, string filePath, string bucket)
        {
            Stream stream = null;
            FileStream outFile = null;
            FileInfo scanFile = null;
            // A new GUID per call keeps parallel decryptions of the same file in separate folders.
            string tmpFoldername = Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "files\\dlp-" + Guid.NewGuid().ToString());
            string outfilename = Path.Combine(tmpFoldername, path.Name + ".decrypt");

            // Very tempting to make these two objects a single object
            string originalfilename = SFPathUtils.GetFileNameFromSFPath(filePath);
            string originalfolder = SFPathUtils.GetSFFilePathWithoutFileName(filePath);

            string key = PathSelector.ConvertSFFilePathToKey(filePath);

            try
            {
                Directory.CreateDirectory(tmpFoldername);

                // A 1 MiB copy buffer serves both branches. All output goes to the single outFile,
                // so chunks are concatenated in the order GetMultiPartFilePaths returns them.
                byte[] buffer = new byte[1024 * 1024];
                outFile = new FileStream(outfilename, FileMode.Create);
                int read;

                if (SplitFileName.IsMultiPartFilename(originalfilename))
                {
                    _logger.LogDebug("This is a chunked file {0}", originalfilename);
                    // It is a multipart file
                    foreach (string partName in SplitFileName.GetMultiPartFilePaths(originalfilename))
                    {
                        string keywithpartname = PathSelector.ConvertSFFilePathToKey(SFPathUtils.CombineSFPath(originalfolder, partName));
                        // Each chunk's on-disk name is its local cache file name plus the
                        // extension of path, such as .aenc, and it is looked for in the same
                        // directory as path.
                        string basename = Path.GetFileName(SFPathUtils.MakeLocalCacheFilenameForKey(bucket, keywithpartname)) + path.Extension;
                        string chunkPath = Path.Combine(path.DirectoryName, basename);
                        _logger.LogDebug("Chunk path = " + chunkPath);
                        string encrPart = SFPathUtils.GetEncrPartFromKey(keywithpartname);
                        byte[] encryptionKey = Encryption.CreateEncryptionKey(bucket, encrPart, chunkPath);
                        FileInfo tempchunk = new FileInfo(chunkPath);
                        stream = tempchunk.OpenText().BaseStream;
                        using (Stream decryptStream = Encryption.GetEncryptionObject(stream, chunkPath, encryptionKey, CryptoStreamMode.Read))
                        {
                            // The first 40 bytes read from each chunk's decrypted stream are
                            // discarded before copying; the single-file branch below copies from
                            // the first byte.
                            byte[] fileBuffer = new byte[40];
                            decryptStream.Read(fileBuffer, 0, 40);
                            while ((read = decryptStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                outFile.Write(buffer, 0, read);
                            }
                        }
                    }
                }
                else
                {

                    string encrPart = SFPathUtils.GetEncrPartFromKey(key);
                    byte[] encryptionKey = Encryption.CreateEncryptionKey(bucket, encrPart, path.FullName);
                    stream = path.OpenText().BaseStream;
                    using (Stream decryptStream = Encryption.GetEncryptionObject(stream, path.FullName, encryptionKey, CryptoStreamMode.Read))
                    {

                        while ((read = decryptStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outFile.Write(buffer, 0, read);
                        }

                    }
                }

                // Reached only when every read and write above completed; otherwise scanFile stays
                // null.
                scanFile = new FileInfo(outfilename);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to decrypt file: filePath:{0} bucket:{1}", filePath, bucket);
                if (outFile != null) outFile.Close();
                try
                {
                    if (Directory.Exists(tmpFoldername)) Directory.Delete(tmpFoldername, true);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogError(deleteEx, "Failed to delete temp folder {0}", tmpFoldername);
                }
            }
            finally
            {
                if (outFile != null) outFile.Close();
                if (stream != null) stream.Close();
            }

            return scanFile;
        }

        /// <summary>
        /// A limit of zero or less means no limit. With a limit of 1000, a size of 1001 is large
        /// while 1000 is not.
        /// </summary>
        public static bool IsLargeFile(long fileSize, long IcapMaxFileSizeBytes)
        {
            long maxFileSizeBytes = IcapMaxFileSizeBytes;
            return maxFileSizeBytes > 0 && fileSize > maxFileSizeBytes;
        }

        /// <summary>
        /// Empty type used only as the logger category.
        /// </summary>
        private class ScanUtilsLogger { }
    }
}

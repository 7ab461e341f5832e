using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using MeldaRix.Api.Common;
using StorageCenter.EncryptionLibrary.Extensions;
using StorageCenter.Libraries;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// Persistence layer for upload state
    /// </summary>
    [ExcludeFromCodeCoverage]
    public abstract class ResumableUploadBase
    {
        #region Properties

        // ReSharper disable once InconsistentNaming
        private string _tempdir = string.Empty;

        /// <summary>
        /// This is also the name of the temp directory that holds info.txt.
        /// </summary>
        public string UploadId { get; private set; }

        public string TempDir
        {
            // Falls back to the directory derived from UploadId when no directory has been set.
            get => _tempdir.IsNullOrEmpty() ? BusinessLogic.GetTempDir(UploadId) : _tempdir;
            set => _tempdir = value;
        }

        public string Filename { get; set; }

        public long FileSize { get; set; }

        public long BytesReceivedSoFar { get; set; }

        public string FileHash { get; set; }

        public string BatchId { get; set; }

        public string LogUpdatesBaseUrl { get; set; }

        public bool StreamEncrypt { get; set; }

        public string NewFileName { get; set; }

        public bool ChunkedFile { get; set; }

        /// <summary>
        /// On the first chunk this value is sent with the total number of chunks, on
        /// all other chunks this value is NULL which will serialize to 0
        /// </summary>
        public int ChunkCount { get; set; }

        /// <summary>
        /// A unique value which identifies the chunks which belong to a given stream File set.
        /// On the first chunk this value is NULL, WHICH WILL SERIALIZE TO 0 (the initial value for UInt64)
        /// </summary>
        public ulong ChunkFileSetId { get; set; }

        public long LastChunkSize { get; set; }

        public bool UnZip => false;

        public string Tool { get; set; }

        public string UserId { get; set; }

        public string ParentId { get; set; }

        #endregion


        #region Constructors

        protected ResumableUploadBase() : this("rsu-" + Guid.NewGuid().ToString("n"))
        {
        }

        protected ResumableUploadBase(string id)
        {
            UploadId = id;
            // Calls the abstract loader from the base constructor, so subclass field initializers
            // have already run but subclass constructor bodies have not.
            LoadStatusFile();
        }

        #endregion Constructors

        #region Methods
        /// <summary>
        /// In the past there was a deadlock where upload from meldarix called status from the from polling service at the same time
        /// the operation was about to call save
        /// </summary>
        private static readonly object FileSystemLock = new object();

        internal string LoadFromDisk(bool verifyMD5 = false)
        {
            var fileName = $"{BusinessLogic.GetTempDir(UploadId)}info.txt";
            var contents = "";
            if (File.Exists(fileName))
            {
                lock (FileSystemLock)
                using (var f = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {

                    var bytes = new byte[f.Length];
                    f.Read(bytes, 0, (int)f.Length);
                    contents = Encoding.UTF8.GetString(bytes);
                }
            }

            if (verifyMD5 && !contents.IsNullOrEmpty())
            {
                // The last '|' separates the MD5 that PersistToDisk appended. This relies on that
                // MD5 containing no '|'.
                var expected = contents.Substring(contents.LastIndexOf('|') + 1);
                var actual = MD5BaseExtensions.GetMd5Sum(Encryption.Wrapper.CreateMD5Object(), contents.Substring(0, contents.LastIndexOf('|')));
                if (actual != expected)
                {
                    throw new ApplicationException(
                        $"Status file hash check verification failed; expected '{expected}' but calculated '{actual}'.");
                }
            }

            return contents;
        }
        internal void PersistToDisk(string fileContents, bool calculateMD5 = false)
        {
            var fileName = $"{BusinessLogic.GetTempDir(UploadId)}info.txt";
            if (calculateMD5)
            {
                var md5 = MD5BaseExtensions.GetMd5Sum(Encryption.Wrapper.CreateMD5Object(), fileContents);
                // The checksum covers the text before the appended '|', which is exactly what
                // LoadFromDisk verifies.
                fileContents = $"{fileContents}|{md5}";
            }
            if (!Directory.Exists(Path.GetDirectoryName(fileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }

            //It's possible UploadStatus and Upload will collide, just make sure we deal w it
            lock (FileSystemLock)
            using (var f = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                var buffer = Encoding.UTF8.GetBytes(fileContents);
                f.Write(buffer, 0, buffer.Length);
            }
        }

        #endregion Methods

        #region Computed Properties

        /// <summary>
        /// -1 is the FileSize given when no status file exists.
        /// </summary>
        public bool IsValid => FileSize != -1;

        #endregion Computed Properties

        #region Abstract Properties & Methods

        public abstract void LoadStatusFile(); //This is abstract because we used to have serialization around this 

        #endregion Abstract Properties & Methods
    }
}

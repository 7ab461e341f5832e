/*
 * Describes one entry of a zip by name, path, storage bucket and key, encryption, size and folder
 * flag, and turns it into and back from a seven-field pipe-separated string.
 */
using System;
using System.Web;
using System.IO.Compression;
using BrettleLib = Brettle.Web.NeatUpload;
using Sfn = MeldaRix.Api.Models;

namespace DocumentumConnector.Uploaders
{
    #region Real Time Info Classes
    public class RealTimeZipItem {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsFolder { get; set; }
        public long FileSize { get; set; }
        public string Key { get; set; }
        public string Bucket { get; set; }
        /// <summary>
        /// Held only in memory; ToString does not write it, so an item rebuilt by FromString has 0
        /// here.
        /// </summary>
        private long _expandedZipItemSize;

        public RealTimeZipItem(string fileName, string filePath, bool isEncrypted = false) {
            this.FileName = fileName;
            this.FilePath = filePath;
            this.IsEncrypted = isEncrypted;
        }

        public void SetExpandedZipItemSize(long size) {
            this._expandedZipItemSize = size;
        }

        public long GetExpandedZipItemSize() {
            return this._expandedZipItemSize;
        }

        public static RealTimeZipItem FromString(string serialized) {
            string[] parts = serialized.Split('|');
            // A field that itself contains '|' shifts the count off seven, so such an item cannot
            // be read back.
            if (parts.Length != 7) throw new ApplicationException("invalid serialized string!");
            return new RealTimeZipItem(parts[0], parts[1])
            {
                Bucket = parts[2],
                Key = parts[3],
                IsEncrypted = Convert.ToBoolean(parts[4]),
                FileSize = Convert.ToInt64(parts[5]),
                IsFolder = Convert.ToBoolean(parts[6])
            };
        }

        /// <summary>
        /// Writes fields in the same order FromString reads them; booleans come out as
        /// "True"/"False", and a null Bucket or Key becomes empty, e.g.
        /// "a.pdf|/x/a.pdf|b|k|True|42|False".
        /// </summary>
        public string ToString() {
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", FileName, FilePath, Bucket, Key, IsEncrypted, FileSize, IsFolder);
        }
    }
    #endregion
}

/*
 * Describes one entry of a zip built on the fly: file name, path, storage bucket and key,
 * encryption, folder flag and size. It can be flattened to a "|"-separated string and rebuilt from
 * one. The expanded size lives apart, with its own setter and getter, and is not part of the
 * string, so it reads 0 after a round trip.
 */
using System;
using System.Web;

namespace SharePointConnector.Uploaders
{
    public class RealTimeZipItem
    {
        private long _expandedZipItemSize = 0;

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public bool IsEncrypted { get; set; }

        public bool IsFolder { get; set; }
        
        public long FileSize { get; set; }

        public string Key { get; set; }

        public string Bucket { get; set; }

        public RealTimeZipItem(string fileName, string filePath, bool isEncrypted = false)
        {
            FileName = fileName;
            FilePath = filePath;
            IsEncrypted = isEncrypted;
        }

        public void SetExpandedZipItemSize(long size)
        {
            _expandedZipItemSize = size;
        }

        public long GetExpandedZipItemSize()
        {
            return _expandedZipItemSize;
        }

        public static RealTimeZipItem FromString(string serialized)
        {
            var fields = serialized.Split('|');
            // The count is checked against the seven field names; any other number of parts throws
            // before parsing.
            if (fields.Length != "FileName|FilePath|Bucket|Key|IsEncrypted|FileSize|IsFolder".Split('|').Length)
                throw new ApplicationException("invalid serialized string!");

            // Booleans parse via Convert.ToBoolean, matching the "True"/"False" that ToString
            // writes; "a|/x|b|k|False|10|False" gives FileSize 10, unencrypted, not a folder.
            return new RealTimeZipItem(fields[0], fields[1])
            {
                Bucket = fields[2],
                Key = fields[3],
                IsEncrypted = Convert.ToBoolean(fields[4]),
                FileSize = Convert.ToInt64(fields[5]),
                IsFolder = Convert.ToBoolean(fields[6]),
            };
        }

        /// <summary>
        /// Declared with new, so it hides object.ToString; a call through an object reference does
        /// not reach this format.
        /// </summary>
        public new string ToString()
        {
            return FileName + "|" + FilePath + "|" + Bucket + "|" + Key + "|" + IsEncrypted + "|" + FileSize + "|" + IsFolder;
        }
    }
}

using System.Collections.Generic;
using System.IO;

namespace Cleanup
{
    internal partial class FileCleaner
    {
        /// <summary>
        /// Sorts by local last-write time. FileInfoAgeComparerLastModified uses the same timestamp
        /// in UTC.
        /// </summary>
        public class FileInfoLastWriteTimeComparer : IComparer<FileInfo>
        {
            public int Compare(FileInfo x, FileInfo y)
            {
                return x.LastWriteTime.CompareTo(y.LastWriteTime);
            }
        }

        public class FileInfoAgeComparerLastModified : IComparer<FileInfo>
        {
            public int Compare(FileInfo x, FileInfo y)
            {
                return x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc);
            }
        }

        /// <summary>
        /// Orders by creation time in UTC, oldest first.
        /// </summary>
        public class FileInfoAgeComparer : IComparer<FileInfo>
        {
            public int Compare(FileInfo x, FileInfo y)
            {
                return x.CreationTimeUtc.CompareTo(y.CreationTimeUtc);
            }
        }
    }
}

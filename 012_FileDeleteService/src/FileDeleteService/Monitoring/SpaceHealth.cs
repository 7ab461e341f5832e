/*
 * Checks whether the drive holding the registry's storage location still has more free space than
 * a configured threshold. GetSpaceHealth finds the drive root, reads free and total bytes through
 * DriveInfo on Unix or the Windows GetDiskFreeSpaceEx call, and stores them in the static
 * properties. It then compares the free gigabytes against a threshold that is parsed from
 * configuration on first use.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;

namespace FileDeleteService.Monitoring
{
    public static class SpaceHealth
    {
        private static long FreeSpace { get; set; }
        private static long TotalSpace { get; set; }

        /// <summary>
        /// Bytes per gigabyte (2^30). FreeGBs and TotalGBs divide by it as a double, so 5368709120
        /// free bytes become 5.0.
        /// </summary>
        private static long OneGB = 1024 * 1024 * 1024;

        private static double _DiskSpaceDropoutThresholdGB = 0;
        private static double DiskSpaceDropoutThresholdGB
        {
            get
            {
                // Zero means not yet parsed. A configured value of 0 is parsed again on every
                // read, and a non-numeric value throws FormatException from Double.Parse.
                if (_DiskSpaceDropoutThresholdGB == 0)
                {
                    _DiskSpaceDropoutThresholdGB = Double.Parse(Configuration.DiskSpaceDropoutThresholdGB);
                }

                return _DiskSpaceDropoutThresholdGB;
            }
        }

        private static double FreeGBs
        {
            get { return FreeSpace / (double)OneGB; }
        }

        private static double TotalGBs
        {
            get { return TotalSpace / (double)OneGB; }
        }

        public static bool GetSpaceHealth()
        {
            // GetPathRoot reduces the stored location to its drive root, for example a path on
            // drive D gives "D:\". A relative or missing location gives null or empty and triggers
            // the exception below.
            string path = Path.GetPathRoot(OnPremise.getRegistryValue("StorageLocation"));

            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("pathRoot", "Path root is null or empty");

            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;

            long freeBytesAvailable = 0;
            long totalNumberOfFreeBytes = 0;
            long totalNumberOfBytes = 0;

            // kernel32 exists only on Windows; elsewhere (Mono) DriveInfo gives the same totals.
            if (Compatibility.IsUnix)
            {
                var drive = new DriveInfo(path);
                totalNumberOfFreeBytes = drive.TotalFreeSpace;
                totalNumberOfBytes = drive.TotalSize;
            }
            else if (GetDiskFreeSpaceEx(path, ref freeBytesAvailable,
                                         ref totalNumberOfBytes, ref totalNumberOfFreeBytes) == 0)
                throw new IOException(String.Format("GetDiskFreeSpaceEx returned failure with an error code of {0}",
                                                    Marshal.GetLastWin32Error()));

            // Total free bytes on the volume are used, not the bytes available to the calling
            // user.
            FreeSpace = totalNumberOfFreeBytes;
            TotalSpace = totalNumberOfBytes;

            // Healthy only when free space is strictly above the threshold: 10.0 GB free against a
            // 10 GB threshold returns false.
            return FreeGBs > DiskSpaceDropoutThresholdGB;
        }

        /// <summary>
        /// Returns 0 on failure. SetLastError lets Marshal.GetLastWin32Error report the cause.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern int GetDiskFreeSpaceEx(
            string lpDirectoryName,
            ref long lpFreeBytesAvailable,
            ref long lpTotalNumberOfBytes,
            ref long lpTotalNumberOfFreeBytes);
    }
}

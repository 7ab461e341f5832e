/*
 * Exposes Storage Center settings as static members that read StorageCenterOptions from V6Config
 * on every access, build working directories under StorageLocation, and measure disk usage.
 * Directory getters join StorageLocation with a fixed subfolder name and a trailing separator;
 * most of them log and return an empty string if reading the options throws, while the two
 * thumbnail getters also create their folder. DiskSpace reports free space through Mono.Posix on
 * Unix or the Win32 GetDiskFreeSpaceEx call on Windows, returning -1 on failure.
 * GetDiskSpaceConfig parses the heartbeat space setting into a DiskSpaceConfig that holds two
 * gigabyte thresholds.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter.BackChannel;
using MeldaRix.Libraries.StorageCenter.Files;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.StorageCenter.SplitFile.BackChannel;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Libraries.X509;
using MeldaRix.StorageCenter.BusinessLogic.File;
using MeldaRix.StorageCenter.BusinessLogic.Operations;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using CFC = MeldaRix.Libraries.Common.Constants.ConstFileChunks;
using CWS = MeldaRix.Libraries.Common.Constants.ConstWebService;

// ReSharper disable InconsistentNaming
namespace MeldaRix.StorageCenter.BusinessLogic
{
    /// <summary>
    /// Extends the library Configuration with static accessors; none of them caches a value, so a
    /// change in the options shows up on the next read.
    /// </summary>
    public class Configuration : MeldaRix.Libraries.StorageCenter.Configuration
    {
        /// <summary>
        /// One static logger shared by all getters; it records the failures that the getters then
        /// swallow.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger<Configuration> _logger = new MeldaRix.Libraries.Logging.SzcLogger<Configuration>();

        /// <summary>
        /// Trailing slashes are trimmed before one is appended, so a configured URL ending in none,
        /// one or several slashes always ends in exactly one.
        /// </summary>
        public static string MeldaRixUrl => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().MeldaRixDefaultUrl.TrimEnd('/') + "/";

        /// <summary>
        /// Working folder for files: StorageLocation joined with "files" plus a separator, so /data
        /// gives /data/files/ on Unix; StorageCenterUtility.GetTempDir appends a download token to
        /// it.
        /// </summary>
        public static string TempDir
        {
            get
            {
                var tempDir = string.Empty;

                try
                {
                    tempDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "files")}{Path.DirectorySeparatorChar}";
                }
                catch (Exception ex)
                {
                    // The error is logged and the empty string is returned instead, so callers
                    // that concatenate onto this value get a relative path rather than an
                    // exception.
                    _logger.LogError(ex, "Unable to retrieve tempDir" );
                }
                
                return tempDir;
            }
        }

        /// <summary>
        /// Same pattern as TempDir with the "tokens" subfolder, and an empty string when the
        /// options cannot be read.
        /// </summary>
        public static string CacheDir
        {
            get
            {
                var cacheDir = string.Empty;

                try
                {
                    cacheDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "tokens")}{Path.DirectorySeparatorChar}";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to retrieve cacheDir");
                }

                return cacheDir;
            }
        }
        public static bool IsPrivateZone => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().IsPrivateZone;

        /// <summary>
        /// Delegates to OnPremise.GetZoneSecret; nothing is stored here.
        /// </summary>
        public static string SharedSecret()
        {
            return Libraries.StorageCenter.OnPremise.GetZoneSecret();
        }
        
        public static string BannedDownloads => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().BannedDownloads;

        /// <summary>
        /// Resolved in three steps: the first line of the HealthCheck UserDataPath file if that
        /// file exists and the line is not empty, else the configured HealthCheck.HostName, else,
        /// when that setting is exactly the empty string, the machine name.
        /// </summary>
        public static string HostName
        {
            get
            {
                if (System.IO.File.Exists(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.UserDataPath))
                {
                    string hostName;

                    // The file is opened on each read of the property and closed before the value
                    // is checked; only its first line matters.
                    using (StreamReader fileStream = new StreamReader(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.UserDataPath))
                    {
                        hostName = fileStream.ReadLine();
                    }
                        
                    if (!hostName.IsNullOrEmpty())
                    {
                        return hostName;
                    }
                }

                var hostNameFromConfig = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.HostName;
                if (hostNameFromConfig == "")
                {
                    hostNameFromConfig = Environment.MachineName;
                }
                return hostNameFromConfig;
            }
        }

        /// <summary>
        /// Unlike most directory getters this one creates the folder on every read and has no
        /// try/catch, so a failing options read or CreateDirectory throws to the caller.
        /// </summary>
        public static string ThumbTempDir
        {
            get
            {
                string thumbTempDir = Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "thumb-tempdir");
                Directory.CreateDirectory(thumbTempDir);
                // Trimming before appending guarantees exactly one trailing separator whatever
                // Path.Combine produced.
                return thumbTempDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Same as ThumbTempDir for the thumb-localcachedir folder, also created on each read.
        /// </summary>
        public static string ThumbLocalCacheDir
        {
            get
            {
                string thumbLocalCacheDir = Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "thumb-localcachedir");
                Directory.CreateDirectory(thumbLocalCacheDir);
                return thumbLocalCacheDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Taken from its own option rather than built under StorageLocation, then passed through
        /// EnsureEndsWithDirectorySeparator.
        /// </summary>
        public static string ObmUploadCopyDir => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().ObmUploadCopyDir.EnsureEndsWithDirectorySeparator();

        /// <summary>
        /// Prefix for split chunks: SplitFileUtility appends a file name template directly to this
        /// string, so the trailing separator is what places the chunks inside the folder.
        /// </summary>
        public static string SplitTempDir
        {
            get
            {
                var splitTempDir = string.Empty;

                try
                {
                    splitTempDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "splittemp")}{Path.DirectorySeparatorChar}";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to retrieve split-tempdir");
                }

                return splitTempDir;
            }
        }

        /// <summary>
        /// Raw semicolon-separated string that GetDiskSpaceConfig parses.
        /// </summary>
        public static string HeartbeatSpace => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.HeartbeatSpace;

        /// <summary>
        /// Folder named by PathSelector.PersistentStorageDirName under StorageLocation, or an empty
        /// string on failure, as with TempDir.
        /// </summary>
        public static string S3CacheDir {
            get
            {
                var s3CacheDir = string.Empty;

                try
                {
                    s3CacheDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, PathSelector.PersistentStorageDirName)}{Path.DirectorySeparatorChar}";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to retrieve S3CacheDir");
                }

                return s3CacheDir;
            }
        }


        /// <summary>
        /// Returns StorageLocation/uploadqueue/ with a trailing separator, or an empty string if
        /// reading the options throws.
        /// </summary>
        public static string DeferredS3UploadDir
        {
            get
            {
                var uploadQueueDir = string.Empty;

                try
                {
                    uploadQueueDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "uploadqueue")}{Path.DirectorySeparatorChar}";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to retrieve DeferredS3UploadDir");
                }

                return uploadQueueDir;
            }
        }

        public static bool DeferredDisabled => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DeferredDisabled;

        public static string DebugUploadNotificationDir => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DebugUploadNotificationDir.EnsureEndsWithDirectorySeparator();

        public static string DownloadBlockedIPs => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DownloadBlockedIPs;

        public static bool UpdateCachedFileTimestamp => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().UpdateCachedFileTimestamp;

        public static bool DisableEncryptUploadStreaming => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DisableEncryptUploadStreaming;

        public static bool DisableFlashUploadImprovements => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DisableFlashUploadImprovements;

        /// <summary>
        /// These health-check thresholds and the ones that follow are passed through unchanged from
        /// the HealthCheck section; no range or default is applied here.
        /// </summary>
        public static int LongPrepTaskWarning => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.LongPrepTaskWarning;

        public static int LongPrepTaskOffline => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.LongPrepTaskOffline;

        public static int LongPrepTaskCountDropout => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.LongPrepTaskCountDropout;

        public static int BusyPrepTaskCountWarning => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.BusyPrepTaskCountWarning;

        public static int BusyPrepTaskCountDropout => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.BusyPrepTaskCountDropout;

        public static int S3DeferredQueueOffline => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.S3DeferredQueueOffline;
 
        public static bool DisableAutoOffline => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.DisableAutoOffline;

        /// <summary>
        /// The starting value is TempDir with "files" replaced by "savedzips"; it is kept only when
        /// the direct options read below throws.
        /// </summary>
        public static string SavedZipsDir
        {
            get
            {
                var dirName = "savedzips";
                var savedZipsDir = TempDir.Replace("files", dirName);

                try
                {
                    savedZipsDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, dirName)}{Path.DirectorySeparatorChar}";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to retrieve SavedZipsDir");
                }

                return savedZipsDir;
            }
        }

        public static bool AllowHttpDownloads => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().AllowHttpDownloads;

        public static bool EnableEncryptUploadStreamingHashcheck => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().EnableEncryptUploadStreamingHashCheck;

        public static int MaxDownloadThreads => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().MaxDownloadThreads;

        public static bool DisableUploadResume => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DisableUploadResume;

        public static bool DisableZeroLengthUploadAcknowledgment => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DisableZeroLengthUploadAcknowledgment;

        public static bool DisableHealthCheckOnHeartbeat => V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().HealthCheck.DisableHealthCheckOnHeartbeat;

        /// <summary>
        /// Returned as configured; no default or minimum is applied here.
        /// </summary>
        public static TimeSpan GetDownloadTokenExpirationTime()
        {
            return V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DownloadTokenExpirationTime;
        }

        /// <summary>
        /// Returns null when HeartbeatSpace has five characters or fewer or does not split into
        /// exactly three fields on ';'. The first field is ignored, the path comes from
        /// StorageLocation, and fields two and three become DropoutGB and RestoreGB; for example
        /// "x;20;30" has 7 characters and three parts, giving 20 and 30.
        /// </summary>
        public static DiskSpaceConfig GetDiskSpaceConfig()
        {
            var path = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation;
            if (HeartbeatSpace.Length <= 5)
                return null;
            var parts = HeartbeatSpace.Split(';');
            if (parts.Length != 3)
                return null;
            // int.Parse throws FormatException or OverflowException on a non-numeric or oversized
            // field, and nothing in this method catches it.
            return new DiskSpaceConfig(path, int.Parse(parts[1]), int.Parse(parts[2]));
        }

        /// <summary>
        /// Same pattern as SavedZipsDir for the resumableuploads folder: the TempDir-derived value
        /// is kept only if the options read throws.
        /// </summary>
        public static string GetResumableUploadDir()
        {
            var dirName = "resumableuploads";
            var resumableUploadDir = TempDir.Replace("files", dirName);

            try
            {
                resumableUploadDir = $"{Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, dirName)}{Path.DirectorySeparatorChar}";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to retrieve ResumableUploadDir");
            }

            return resumableUploadDir;
        }
    }

    /// <summary>
    /// Static helpers for free and used disk space; an instance carries no state.
    /// </summary>
    public class DiskSpace
    {
        private static readonly Microsoft.Extensions.Logging.ILogger<DiskSpace> _logger = new MeldaRix.Libraries.Logging.SzcLogger<DiskSpace>();

        public DiskSpace()
        {
        }

        /// <summary>
        /// Set by PortableGetFreeSpace only on the Windows path after a successful query, so it
        /// keeps its old value after Unix calls or failures.
        /// </summary>
        public static long TotalSpace { get; set; }

        /// <summary>
        /// Win32 ANSI entry point; it returns zero on failure and otherwise fills the three out
        /// values in bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExA")]
        private static extern long GetDiskFreeSpaceEx(string lpDirectoryName, out long lpFreeBytesAvailableToCaller, out long lpTotalNumberOfBytes, out long lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Returns the bytes available to the caller, or -1 on any failure, which is logged; the
        /// NotImplementedException for Mono on Windows is also caught by the outer handler, so it
        /// too ends as -1.
        /// </summary>
        public static long PortableGetFreeSpace(string path)
        {
            try
            {
                if (Libraries.Compatibility.IsUnix)
                {
                    // Must be done this way so windows doesn't complain when it builds; doesn't exist (and we don't need it) for windows, though it is downloaded through nuget.

                    var type = Type.GetType("Mono.Unix.UnixDriveInfo, Mono.Posix, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                    // If Mono.Posix cannot be loaded, Type.GetType returns null and CreateInstance
                    // throws, which ends in the -1 return.
                    var param = new[] { path };
                    var driveInfo = Activator.CreateInstance(type, param);
                    // AvailableFreeSpace is read by reflection, and TotalSpace is not updated on
                    // this path.
                    return (long)type.InvokeMember("AvailableFreeSpace", System.Reflection.BindingFlags.GetProperty, null, driveInfo, null);
                }

                if (Libraries.Compatibility.IsWindows && Libraries.Compatibility.IsMono)
                {
                    throw new NotImplementedException("This version of DiskSpace.PortableGetFreeSpace() is not implemented for Windows and Mono!");
                }

                // UNC paths starting with a backslash are passed whole, while any other path is
                // cut to its first two characters, so D:\Storage\files becomes D:, and a path
                // shorter than two characters throws and yields -1.
                if ((int)GetDiskFreeSpaceEx( path.StartsWith("\\") ? path : path.Substring(0, 2),
                                    out var uCall,
                                    out var uTotal,
                                    out var uFree) == 0)
                {
                    _logger.LogError("Could not get free space for {Path}", path);
                    return -1;
                }

                TotalSpace = uTotal;
                return uFree;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not get free space");
                return -1;
            }
        }

        /// <summary>
        /// Adds up the length of each file, in parallel, optionally including subfolders; an empty
        /// folder gives 0, and a null argument or any enumeration error gives -1.
        /// </summary>
        public static long GetDirectorySize(DirectoryInfo dirInfo, bool includeSubDir)
        {
            if (dirInfo == null)
            {
                _logger.LogError("Could not get directory size for null directory");    
                return -1;
            }

            try
            {
                // Files are enumerated lazily, so an access error in any subfolder stops the whole
                // sum and lands in the catch.
                return dirInfo.EnumerateFiles("*", includeSubDir ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                       .AsParallel()
                                       .Sum(file => file.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not get directory size of {DirFullName}, (include subdirectories - {IncludeSubDir})", dirInfo.FullName, includeSubDir);
                return -1;
            }
        }
    }

    /// <summary>
    /// The path and both gigabyte thresholds are fixed at construction because the setters are
    /// private.
    /// </summary>
    public class DiskSpaceConfig
    {
        public string Path { get; private set; }
        public int DropoutGB { get; private set; }
        public int RestoreGB { get; private set; }

        public DiskSpaceConfig(string path, int dropoutGB, int restoreGB)
        {
            Path = path;
            DropoutGB = dropoutGB;
            RestoreGB = restoreGB;
        }
    }
}

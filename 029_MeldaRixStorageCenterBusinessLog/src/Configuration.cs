/*
 * Exposes the storage center's settings as static members, calling V6Config.Get on each access
 * instead of keeping values in fields. Most working directories are built under StorageLocation
 * with a trailing separator, and several getters log and return an empty string when building the
 * path throws. The write-check overloads resolve a target against StorageLocation and pass both
 * paths to StorageLocationSecurityPolicy. The thumbnail directory getters run that check before
 * creating their folders. GetDiskSpaceConfig turns the heartbeat space setting into a
 * DiskSpaceConfig holding the storage path and two gigabyte thresholds.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Operations;

namespace MeldaRix.StorageCenter.BusinessLogic
{
	public class Configuration : Libraries.StorageCenter.Configuration
	{
		private static readonly ILogger<Configuration> _logger = new SzcLogger<Configuration>();

		/// <summary>
		/// Trims any trailing slashes and appends exactly one, so a configured value ending in "//"
		/// or with no slash yields a single trailing "/".
		/// </summary>
		public static string MeldaRixUrl => V6Config.Get<StorageCenterOptions>().MeldaRixDefaultUrl.TrimEnd('/') + "/";

		/// <summary>
		/// Checks only the configured StorageLocation itself; the overload taking a target path
		/// also confirms that the path lies beneath it.
		/// </summary>
		public static void EnsureStorageLocationSafeForWrite()
		{
			StorageCenter.Common.Security.StorageLocationSecurityPolicy.EnsureValidForWrite(V6Config.Get<StorageCenterOptions>().StorageLocation);
		}

		/// <summary>
		/// Rejects null, empty or whitespace paths first, then requires the resolved path to be
		/// StorageLocation or inside it before applying the write policy.
		/// </summary>
		public static void EnsureStorageLocationSafeForWrite(string targetPath)
		{
			if (string.IsNullOrWhiteSpace(targetPath))
			{
				throw new UnauthorizedAccessException("Storage path must be a non-empty path beneath StorageLocation.");
			}

			var options = V6Config.Get<StorageCenterOptions>();
			// GetFullPath resolves relative segments such as "..", and trimming separators lets
			// "/data/store/" compare equal to "/data/store".
			var storageRoot = Path.GetFullPath(options.StorageLocation)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var fullPath = Path.GetFullPath(targetPath)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			// The appended separator stops a sibling from passing the prefix test: with root
			// /data/store, /data/store2/x is rejected while /data/store/x passes.
			var rootPrefix = storageRoot + Path.DirectorySeparatorChar;

			// Case is ignored on every platform, so paths differing only in letter case count as
			// the same location.
			if (!string.Equals(storageRoot, fullPath, StringComparison.OrdinalIgnoreCase) &&
				!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
			{
				throw new UnauthorizedAccessException("Storage path must be beneath StorageLocation.");
			}

			// Both the root and the target must satisfy the policy; either call throws on its own.
			StorageCenter.Common.Security.StorageLocationSecurityPolicy.EnsureValidForWrite(options.StorageLocation);
			StorageCenter.Common.Security.StorageLocationSecurityPolicy.EnsureValidForWrite(fullPath);
		}

		/// <summary>
		/// Returns StorageLocation/files with a trailing separator, or an empty string after
		/// logging if reading the options or combining throws.
		/// </summary>
		public static string TempDir
		{
			get
			{
				var dirName = string.Empty;
				try
				{
					dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "files") + Path.DirectorySeparatorChar;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unable to retrieve tempDir");
				}
				return dirName;
			}
		}

		public static string CacheDir {
			get {
				string dirName = string.Empty;
				try
				{
					dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "tokens") + Path.DirectorySeparatorChar;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unable to retrieve cacheDir");
				}
				return dirName;
			}
		}
		public static bool IsPrivateZone => V6Config.Get<StorageCenterOptions>().IsPrivateZone;

		public static string SharedSecret()
		{
			return Libraries.StorageCenter.OnPremise.GetZoneSecret();
		}

		public static string BannedDownloads => V6Config.Get<StorageCenterOptions>().BannedDownloads;

		/// <summary>
		/// Resolution order: the first line of the health-check user data file if the file exists
		/// and that line is non-empty, then the configured host name, then the machine name.
		/// </summary>
		public static string HostName {
			get{
				string hostName; 
				if(File.Exists(V6Config.Get<StorageCenterOptions>().HealthCheck.UserDataPath))
				{
					string data ;
					using (StreamReader sr = new StreamReader(V6Config.Get<StorageCenterOptions>().HealthCheck.UserDataPath))
					{
						data = sr.ReadLine();
					}
					if (!data.IsNullOrEmpty())
					{
						return data;
					}
				}
				hostName = V6Config.Get<StorageCenterOptions>().HealthCheck.HostName;
				// Only an exactly empty configured value falls back to the machine name; any other
				// value, including whitespace, is returned unchanged.
				if(hostName == ""){
					hostName = Environment.MachineName;
				}
				return hostName;
			}
		}

		/// <summary>
		/// Unlike TempDir, nothing is caught here: a rejected path throws
		/// UnauthorizedAccessException, and CreateDirectory runs on every read, doing nothing when
		/// the folder already exists.
		/// </summary>
		public static string ThumbTempDir
		{
			get
			{
				var dirPath = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "thumb-tempdir");
				EnsureStorageLocationSafeForWrite(dirPath);
				Directory.CreateDirectory(dirPath);
				// Trimming then appending leaves exactly one trailing separator.
				return dirPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			}
		}

		public static string ThumbLocalCacheDir
		{
			get
			{
				var dirPath = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "thumb-localcachedir");
				EnsureStorageLocationSafeForWrite(dirPath);
				Directory.CreateDirectory(dirPath);
				return dirPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			}
		}

		public static string ObmUploadCopyDir => V6Config.Get<StorageCenterOptions>().ObmUploadCopyDir.EnsureEndsWithDirectorySeparator();

		public static string SplitTempDir
		{
			get
			{
				var dirName = string.Empty;
				try
				{
					dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "splittemp") + Path.DirectorySeparatorChar;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unable to retrieve split-tempdir");
				}

				return dirName;
			}
		}

		public static string HeartbeatSpace => V6Config.Get<StorageCenterOptions>().HealthCheck.HeartbeatSpace;

		public static string S3CacheDir
		{
			get
			{
				var dirName = string.Empty;
				try
				{
					// The folder name comes from PathSelector.PersistentStorageDirName rather than
					// a literal.
					dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, Libraries.StorageCenter.PathSelection.PathSelector.PersistentStorageDirName) + Path.DirectorySeparatorChar;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unable to retrieve S3CacheDir");
				}

				return dirName;
			}
		}

		public static string DeferredS3UploadDir {
			get
			{
				var dirName = string.Empty;
				try
				{
					dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "uploadqueue") + Path.DirectorySeparatorChar;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unable to retrieve DeferredS3UploadDir");
				}

				return dirName;
			}
		}

		public static bool DeferredDisabled => V6Config.Get<StorageCenterOptions>().DeferredDisabled;

		public static string DebugUploadNotificationDir => V6Config.Get<StorageCenterOptions>().DebugUploadNotificationDir.EnsureEndsWithDirectorySeparator();

		public static string DownloadBlockedIPs => V6Config.Get<StorageCenterOptions>().DownloadBlockedIPs;

		public static bool UpdateCachedFileTimestamp => V6Config.Get<StorageCenterOptions>().UpdateCachedFileTimestamp;

		public static bool DisableEncryptUploadStreaming => V6Config.Get<StorageCenterOptions>().DisableEncryptUploadStreaming;

		public static bool DisableFlashUploadImprovements => V6Config.Get<StorageCenterOptions>().DisableFlashUploadImprovements;

		public static int LongPrepTaskWarning => V6Config.Get<StorageCenterOptions>().HealthCheck.LongPrepTaskWarning;

		public static int LongPrepTaskOffline => V6Config.Get<StorageCenterOptions>().HealthCheck.LongPrepTaskOffline;

		public static int LongPrepTaskCountDropout => V6Config.Get<StorageCenterOptions>().HealthCheck.LongPrepTaskCountDropout;

		public static int BusyPrepTaskCountWarning => V6Config.Get<StorageCenterOptions>().HealthCheck.BusyPrepTaskCountWarning;

		public static int BusyPrepTaskCountDropout => V6Config.Get<StorageCenterOptions>().HealthCheck.BusyPrepTaskCountDropout;

		public static int S3DeferredQueueOffline => V6Config.Get<StorageCenterOptions>().HealthCheck.S3DeferredQueueOffline;

		public static bool DisableAutoOffline => V6Config.Get<StorageCenterOptions>().HealthCheck.DisableAutoOffline;

		public static string SavedZipsDir
		{
			get
			{
				var suffix = "savedzips";
				// This fallback, TempDir with "files" replaced by "savedzips", is returned only if
				// building the direct path below throws, and is empty when TempDir itself failed.
				var dirName = Configuration.TempDir.Replace("files", suffix);
				try
				{
					dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, suffix) + Path.DirectorySeparatorChar;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Unable to retrieve SavedZipsDir");
				}

				return dirName;
			}
		}

		public static bool AllowHttpDownloads => V6Config.Get<StorageCenterOptions>().AllowHttpDownloads;

		public static bool EnableEncryptUploadStreamingHashcheck => V6Config.Get<StorageCenterOptions>().EnableEncryptUploadStreamingHashCheck;

		public static int MaxDownloadThreads => V6Config.Get<StorageCenterOptions>().MaxDownloadThreads;

		public static bool DisableUploadResume => V6Config.Get<StorageCenterOptions>().DisableUploadResume;

		public static bool DisableZeroLengthUploadAcknowledgment => V6Config.Get<StorageCenterOptions>().DisableZeroLengthUploadAcknowledgment;

		public static bool DisableHealthCheckOnHeartbeat => V6Config.Get<StorageCenterOptions>().HealthCheck.DisableHealthCheckOnHeartbeat;

		/// <summary>
		/// The time window to expire the download token.
		/// If set to 0 (default) then the token will not expire.
		/// </summary>
		public static TimeSpan GetDownloadTokenExpirationTime()
		{
			return V6Config.Get<StorageCenterOptions>().DownloadTokenExpirationTime;
		}

		/// <summary>
		/// Example: a HeartbeatSpace of "x;10;20" is longer than five characters and splits into
		/// three parts, giving DropoutGB 10 and RestoreGB 20 for StorageLocation; the first part is
		/// not read. Shorter values or any other part count return null, and int.Parse throws when
		/// either number is not an integer.
		/// </summary>
		public static DiskSpaceConfig GetDiskSpaceConfig()
		{
			var path = V6Config.Get<StorageCenterOptions>().StorageLocation;
			if (HeartbeatSpace.Length > 5)
			{
				var split = HeartbeatSpace.Split(';');
				if (split.Length == 3)
					return new DiskSpaceConfig (path, int.Parse (split [1]), int.Parse (split [2]));
			}
			return null;  
		}

		/// <summary>
		/// Uses the same fallback pattern as SavedZipsDir, with "resumableuploads" as the folder
		/// name.
		/// </summary>
		public static string GetResumableUploadDir()
		{
			var suffix = "resumableuploads";
			var dirName = Configuration.TempDir.Replace("files", suffix);
			try
			{
				dirName = Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, suffix) + Path.DirectorySeparatorChar;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unable to retrieve ResumableUploadDir");
			}

			return dirName;
		}
	}

	/// <summary>
	/// The setters are private and only the constructor assigns them, so callers cannot change a
	/// GetDiskSpaceConfig result.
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

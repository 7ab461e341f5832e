/*
 * Exposes the uploader's settings as static read-only properties, and every access calls the
 * inherited Get again with a key and a fallback, so this class keeps no copy of any value. Raw
 * strings are shaped into typed values: path settings get exactly one trailing separator, flags
 * are true only for an exact string, list settings become trimmed entries, and some defaults are
 * built from other properties such as TempDir.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Web;
using System.Web.Caching;
using MeldaRix.Libraries.Common.Extensions;

namespace DocumentumConnector.Uploaders
{
    public class Configuration : DocumentumConnector.Util.Configuration
    {
        /// <summary>
        /// Trailing slashes are trimmed and one is added back, so a value ending in no slash or in
        /// several slashes ends in exactly one, and an empty value yields just "/".
        /// </summary>
        public static string MeldaRixUrl { get { return Get("meldarixUrl", "").TrimEnd('/') + "/"; } }
        public static string LogFile { get { return Get("logFile", ""); } }
        /// <summary>
        /// Trimming every trailing separator before appending one leaves exactly one, as in every
        /// property here ending in Dir; only the platform's DirectorySeparatorChar is trimmed, so a
        /// trailing slash of the other style stays and gets a separator added after it.
        /// </summary>
        public static string TempDir { get { return Get("tempDir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string PermaTokensDir { get { return Get("permaTokensDir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string CacheDir { get { return Get("cacheDir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string HeartbeatBasePath { get { return Get("heartbeatBasePath", ""); } }
        public static string HeartbeatFilePath { get { return Get("heartbeatFilePath", ""); } }

        /// <summary>
        /// Only the exact string "1" turns this on; "true", "yes" or " 1" read as false, as for
        /// every flag here compared with "1".
        /// </summary>
        public static bool UpstreamEnabled { get { return Get("upstreamEnabled", "") == "1"; } }
        public static bool IsPrivateZone { get { return Get("IsPrivateZone", "") == "1"; } }
        public static string UpstreamCacheDir { get { return Get("upstreamCacheDir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string UpstreamServer { get { return Get("upstreamServer", ""); } }
        /// <summary>
        /// Unlike the other strings, this one is trimmed at both ends, so surrounding whitespace in
        /// the configured key is dropped.
        /// </summary>
        public static string UpstreamKey { get { return Get("upstreamKey", "").Trim(); } }
        public static string BannedDownloads { get { return Get("bannedDownloads", ""); } }

        /// <summary>
        /// The literal path is passed to Get as the fallback for when "user-data-path" gives
        /// nothing else.
        /// </summary>
        public static string UserDataPath { get { return Get("user-data-path", @"d:\ec2\user-data"); } }
        public static string HostName
        {
            get
            {
                // Resolution order is: first line of the user-data file, then the "hostname"
                // setting, then the machine name.
                if (File.Exists(UserDataPath))
                {
                    string hostName;
                    using (StreamReader sr = new StreamReader(UserDataPath))
                    {
                        hostName = sr.ReadLine();
                    }
                    // An empty first line falls through to the configured name instead of
                    // returning an empty host name.
                    if (!hostName.IsNullOrEmpty())
                    {
                        return hostName;
                    }
                }
                string configHostName = Get("hostname", "");
                // Only an exact empty string counts as unset here, so a value of spaces is
                // returned as the host name.
                if (configHostName == "")
                {
                    configHostName = System.Environment.MachineName;
                }
                return configHostName;
            }
        }
        public static string ThumbTempDir { get { return Get("thumb-tempdir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string ThumbQueueDir { get { return Get("thumb-queuedir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string ThumbLocalCacheDir { get { return Get("thumb-localcachedir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string ThumbConvertPath { get { return Get("thumb-convertpath", ""); } }
        public static string ThumbGhostscriptPath { get { return Get("thumb-ghostscriptpath", ""); } }

        public static bool ObmNoEncrypt { get { return Get("obm-noencrypt", "") == "1"; } }

        public static string ObmUploadCopyDir { get { return Get("obm-uploadcopydir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string SplitTempDir { get { return Get("split-tempdir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }

        public static string HeartbeatSpace { get { return Get("heartbeat-space", ""); } }
        public static string HeartbeatUrl { get { return Get("heartbeat-url", ""); } }

        public static bool LocalEncryption { get { return Get("local-enc", "") == "1"; } }

        public static string S3CacheDir { get { return Get("persistentstoragedir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }
        public static string StatsDir { get { return Get("stats-dir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }

        public static string DeferredS3UploadDir { get { return Get("s3-uploaddir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }

        public static bool DeferredDisabled { get { return Get("s3-donotdefer", "") == "1"; } }
        public static bool DisableManifests { get { return Get("local-disablemanifests", "") == "1"; } }

        public static string DebugUploadNotificationDir { get { return Get("debug-sfundir", "").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }

        public static string DownloadBlockedIPs { get { return Get("download-blockedips", ""); } }
        public static string AuthorizedIPs { get { return Get("authorizedips", ""); } }

        /// <summary>
        /// True only for the exact string "sf-us-1"; any other value, including "1", gives false.
        /// </summary>
        public static bool S3AlternateBucket { get { return Get("s3-alternatebucket", "") == "sf-us-1"; } }

        public static bool UpdateCachedFileTimestamp { get { return Get("update-cached-file-timestamp", "") == "1"; } }

        public static bool DisableEncryptUploadStreaming { get { return Get("disable-encrypt-upload-streaming", "") == "1"; } }

        public static bool DisableFlashUploadImprovements { get { return Get("disable-flash-upload-improvements", "") == "1"; } }

        /// <summary>
        /// The integers passed here are the fallbacks, e.g. 600 for the warning threshold and 1200
        /// for the offline threshold.
        /// </summary>
        public static int LongPrepTaskWarning { get { return Get("long-prep-task-warning", 600); } }
        public static int LongPrepTaskOffline { get { return Get("long-prep-task-offline", 1200); } }
        public static int LongPrepTaskCountDropout { get { return Get("long-prep-task-count-dropout", 2); } }
        public static int BusyPrepTaskCountWarning { get { return Get("busy-prep-task-count-warning", 2); } }
        public static int BusyPrepTaskCountDropout { get { return Get("busy-prep-task-count-dropout", 4); } }
        /// <summary>
        /// The fallback is 60 * 60 * 4 = 14400.
        /// </summary>
        public static int S3DeferredQueueOffline { get { return Get("s3-deferred-queue-offline", 60 * 60 * 4); } }
        public static bool DisableAutoOffline { get { return Get("disable-auto-offline", "") == "1"; } }

        public static string SavedZipsDir
        {
            get
            {
                // The fallback replaces every "files" substring in TempDir, e.g. "/mnt/files/"
                // becomes "/mnt/savedzips/"; if TempDir has no "files", the fallback is TempDir
                // itself.
                string config = Get("saved-zips-dir", TempDir.Replace("files", "savedzips")).TrimEnd(Path.DirectorySeparatorChar);
                // our separator can look like this:
                // /mnt/e\filesavedzips/ (notice mixed style sep chars - this is the default behavior of Config.TempDir + "savedzips")
                // so we just append one more at the end
                return config + Path.DirectorySeparatorChar;
            }
        }

        public static bool AllowHttpDownloads { get { return Get("allow-http-downloads", "") == "1"; } }

        public static bool EnableEncryptUploadStreamingHashcheck { get { return Get("enable-encrypt-upload-streaming-hashcheck", "") == "1"; } }
        public static int MaxDownloadThreads { get { return Get("max-download-threads", 4); } }

        public static string ResumableUploadDir
        {
            get
            {
                // Same derivation as SavedZipsDir, e.g. "/mnt/files/" becomes
                // "/mnt/resumableuploads/", with one trailing separator kept.
                string config = Get("resumable-upload-dir", TempDir.Replace("files", "resumableuploads")).TrimEnd(Path.DirectorySeparatorChar);
                return config + Path.DirectorySeparatorChar;
            }
        }

        public static bool DisableUploadResume { get { return Get("disable-upload-resume", "") == "1"; } }

        public static bool DisableZeroLengthUploadAcknowledgment { get { return Get("disable-zero-length-upload-acknowledgment", "") == "1"; } }

        /// <summary>
        /// The fallback is "1", so this is true unless the setting is given some other value.
        /// </summary>
        public static bool ForceLegacyZipPrep { get { return Get("force-legacy-zip-prep", "1") == "1"; } }

        /// <summary>
        /// Any of ',', ';' or '|' separates entries and each is trimmed; empty entries are kept, so
        /// "a,,b" gives "a", "" and "b", and the fallback gives a one-item list.
        /// </summary>
        public static List<string> CanStreamZipUserAgents { get { return Get("can-stream-zip-user-agents", "Windows").Split(',', ';', '|').Select(s => s.Trim()).ToList(); } }

        /// <summary>
        /// The fallback gives three domains; a configured value replaces them all rather than
        /// adding to them.
        /// </summary>
        public static List<string> AllowableTopLevelAppDomains { get { return Get("allowable-top-level-app-domains", "meldarix.com,securevdr.com,sf-api.com").Split(',', ';', '|').Select(s => s.Trim()).ToList(); } }
    }
}

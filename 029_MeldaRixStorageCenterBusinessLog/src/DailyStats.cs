/*
 * Gathers one day's transfer counts in memory and merges them into a JSON file shared by every
 * instance for that day. Record calls touch only the pending deltas. The public counts add pending
 * to the totals last read or written. Save does its read, add and write under a lock shared by all
 * instances in this process.
 */
using System;
using System.IO;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.BusinessLogic
{
    /// <summary>
    /// Transfer counters of one day, kept as one JSON file per day in the common stats folder
    /// ("stats/yyyy-MM-dd.json"). The constructor loads the day's totals; Record* calls add to
    /// this instance, and Save adds what was recorded since the last save to the file's current
    /// totals, so several writers do not lose each other's counts.
    /// </summary>
    public class DailyStats
    {
        /// <summary>
        /// Static, so it orders loads and saves across all instances in this process; it does not
        /// coordinate separate processes writing the same file.
        /// </summary>
        private static readonly object FileLock = new object();

        private readonly string _path;
        /// <summary>
        /// Set only in the constructor and in Save; Record calls never change it.
        /// </summary>
        private Counters _totals;
        private Counters _pending = new Counters();

        public DailyStats(DateTime day)
        {
            // The format keeps only the date, so any time on the same day maps to the same file.
            _path = Path.Combine(CommonAppFolders.StatsFolder, day.ToString("yyyy-MM-dd") + ".json");
            lock (FileLock)
            {
                _totals = Load(_path);
            }
        }

        /// <summary>
        /// No Record method adds to the upload or download counts, so these change only when Save
        /// reloads the file.
        /// </summary>
        public int UploadFiles => _totals.UploadFiles + _pending.UploadFiles;
        public long UploadBytes => _totals.UploadBytes + _pending.UploadBytes;
        public int UploadFailures => _totals.UploadFailures + _pending.UploadFailures;
        public int DownloadFiles => _totals.DownloadFiles + _pending.DownloadFiles;
        public long DownloadBytes => _totals.DownloadBytes + _pending.DownloadBytes;
        public int DownloadFailures => _totals.DownloadFailures + _pending.DownloadFailures;

        public void RecordSC2SC(int fileCount, long bytes)
        {
            // Pending only; e.g. two calls with (1, 500) leave 2 files and 1000 bytes pending
            // until Save.
            _pending.SC2SCFiles += fileCount;
            _pending.SC2SCBytes += bytes;
        }

        public void RecordS3CacheHit(int fileCount, long bytes)
        {
            _pending.S3CacheHitFiles += fileCount;
            _pending.S3CacheHitBytes += bytes;
        }

        public void RecordS3Request(int fileCount, long bytes)
        {
            _pending.S3RequestFiles += fileCount;
            _pending.S3RequestBytes += bytes;
        }

        public void Save()
        {
            lock (FileLock)
            {
                // Reloads instead of using _totals so another instance's saves are kept: the file
                // holds 10, another instance saves +3 to make 13, and this one adds its +2 and
                // writes 15.
                var totals = Load(_path).Add(_pending);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(totals, Formatting.Indented));
                _totals = totals;
                // Reset so a later Save never adds the same deltas twice.
                _pending = new Counters();
            }
        }

        private static Counters Load(string path)
        {
            // A missing file, or JSON that reads as null, gives all-zero counters; malformed JSON
            // throws from the deserializer.
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Counters>(File.ReadAllText(path)) ?? new Counters()
                : new Counters();
        }

        private class Counters
        {
            public int UploadFiles { get; set; }
            public long UploadBytes { get; set; }
            public int UploadFailures { get; set; }
            public int DownloadFiles { get; set; }
            public long DownloadBytes { get; set; }
            public int DownloadFailures { get; set; }
            public int SC2SCFiles { get; set; }
            public long SC2SCBytes { get; set; }
            public int S3CacheHitFiles { get; set; }
            public long S3CacheHitBytes { get; set; }
            public int S3RequestFiles { get; set; }
            public long S3RequestBytes { get; set; }

            public Counters Add(Counters other)
            {
                return new Counters
                {
                    UploadFiles = UploadFiles + other.UploadFiles,
                    UploadBytes = UploadBytes + other.UploadBytes,
                    UploadFailures = UploadFailures + other.UploadFailures,
                    DownloadFiles = DownloadFiles + other.DownloadFiles,
                    DownloadBytes = DownloadBytes + other.DownloadBytes,
                    DownloadFailures = DownloadFailures + other.DownloadFailures,
                    SC2SCFiles = SC2SCFiles + other.SC2SCFiles,
                    SC2SCBytes = SC2SCBytes + other.SC2SCBytes,
                    S3CacheHitFiles = S3CacheHitFiles + other.S3CacheHitFiles,
                    S3CacheHitBytes = S3CacheHitBytes + other.S3CacheHitBytes,
                    S3RequestFiles = S3RequestFiles + other.S3RequestFiles,
                    S3RequestBytes = S3RequestBytes + other.S3RequestBytes
                };
            }
        }
    }
}

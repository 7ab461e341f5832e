namespace FileDeleteService
{
    using System;
    using System.Configuration;

    /// <summary>
    /// Settings come from appSettings and are read again on every property access, so a config
    /// change takes effect on the next read; a missing or unparsable value falls back to the
    /// default given.
    /// </summary>
    internal class Configuration
    {
        // Should we start the service with the debugger attached?
        public static bool AttachDebugger => Get("AttachDebugger", string.Empty) == "1";

        public static TimeSpan DeleteTimerInterval => Get("DeleteTimerInterval", TimeSpan.FromDays(1));

        public static string Period => Get("Period", string.Empty);

        /// <summary>
        /// How much disk space should we attempt to keep free before attempting to delete batches of files?
        /// </summary>
        public static string DiskSpaceDropoutThresholdGB => Get("DiskSpaceDropoutThresholdGB", string.Empty);

        /// <summary>
        /// Should the service attempt to delete empty folders once we process a queue item?
        /// </summary>
        public static bool DeleteEmptyFoldersAfterFileDeletion
            => Get("DeleteEmptyFoldersAfterFileDeletion", string.Empty) == "1";

        /// <summary>
        /// How many minutes should we wait to check the amount of space free after we detect the disk space is below our required threshold?
        /// </summary>
        public static int CheckSizeThreasholdTimer => Get("CheckSizeThreasholdTimer", 10);

        /// <summary>
        /// Should this FileCleanService Producer run on all nodes (or a single node)?
        /// </summary>
        public static bool ProducerRunOnAllNodes => Get("ProducerRunOnAllNodes", string.Empty) == "1";
        
        /// <summary>
        /// The result is never less than 8 hours: a configured value below that is raised to 8
        /// hours, and the default is 1 day.
        /// </summary>
        public static TimeSpan MinDeletionAge {
            get
            {
                TimeSpan minTime = TimeSpan.FromHours(8);
                TimeSpan currentConfigVal = Get("MinDeletionAge", TimeSpan.FromDays(1));
                // A configured value of exactly 8 hours also returns the 8-hour floor, which is
                // the same value.
                return (currentConfigVal <= minTime) ? minTime : currentConfigVal;
            }
        } 

        /// <summary>
        /// How old does a zip file need to be before we consider it "deletable"?
        /// </summary>
        public static TimeSpan MinZipDeletionAge => Get("MinZipDeletionAge", TimeSpan.FromDays(1));

        /// <summary>
        /// At what interval do we check to populate the Producer?
        /// </summary>
        public static TimeSpan ProducerTimerInterval => Get("ProducerTimerInterval", TimeSpan.FromDays(1));

        /// <summary>
        /// ProducerTimeOfDay: When does our off peak availability start? Stored as 24 hour time in config: IE: 00:00:00
        /// </summary>
        public static TimeSpan OffPeakTimeOfDayStart => Get("OffPeakTimeOfDayStart", new TimeSpan(2, 0, 0));

        /// <summary>
        /// ProducerTimeOfDay: When does our off peak availability end?
        /// </summary>
        public static TimeSpan OffPeakTimeOfDayEnd => Get("OffPeakTimeOfDayEnd", new TimeSpan(4, 0, 0));

        /// <summary>
        /// These string settings are returned unparsed and default to an empty string, so callers
        /// must handle "" as well as invalid numbers.
        /// </summary>
        public static string CacheCleanupFileThresholdPeriodNormal =>
            Get("CacheCleanupFileThresholdPeriodNormal", string.Empty);

        public static string CacheCleanupFileThreasholdPeriodUnExpected =>
            Get("CacheCleanupFileThreasholdPeriodUnexpected", string.Empty);

        public static string BatchSize => Get("BatchSize", string.Empty);

        /// <summary>
        /// How old does a IRM file in the cache path need to be before we start to delete it?
        /// </summary>
        public static TimeSpan IrmCacheDeletionAge => Get("IrmCacheDeletionAge", TimeSpan.FromDays(5));

        /// <summary>
        /// Convert the string config value we pull from the App.config into an integer.
        /// </summary>
        public static int Get(string key, int defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];

            if (value == null)
            {
                return defaultValue;
            }

            // A non-numeric or out-of-range value such as "10m" or "99999999999" returns the
            // default rather than throwing.
            if (int.TryParse(value, out var intValue))
            {
                return intValue;
            }

            return defaultValue;
        }
        public static long Get(string key, long defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];

            if (value == null)
            {
                return defaultValue;
            }

            if (long.TryParse(value, out var intValue))
            {
                return intValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Convert the string config value we pull from the App.config into a bool.
        /// </summary>
        public static bool Get(string key, bool defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];

            if (value == null)
            {
                return defaultValue;
            }

            // Unlike the "1" flags above, this overload accepts only "true" or "false",
            // case-insensitive, so "1" here gives the default.
            if (bool.TryParse(value, out var boolValue))
            {
                return boolValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Read the string config value we pull from the App.config.
        /// </summary>
        public static string Get(string key, string defaultValue = "")
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        /// <summary>
        /// Convert the string config value we pull from the App.config into a TimeSpan.
        /// </summary>
        public static TimeSpan Get(string key, TimeSpan defaultValue)
        {
            // An empty or missing value fails TryParse and yields the default. "1" parses as one
            // day and "00:30" as 30 minutes.
            return TimeSpan.TryParse(Get(key, string.Empty), out var timeSpan) ? timeSpan : defaultValue;
        }
    }
}

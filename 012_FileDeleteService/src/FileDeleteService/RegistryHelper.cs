/*
 * Keeps the delete service's paging settings and retry state in the registry through OnPremise.
 * FetchValues reads the start ticks, request timeout, top limit and interval. Any value that is
 * missing or does not parse is replaced by its default and written back, so later runs read a
 * stored value. IncrementRetryCount and ResetRetryCount track how many times the same start ticks
 * have been retried. StoreStartTicks moves the start point forward.
 */
namespace FileDeleteService
{
    using System;
    using MeldaRix.Libraries.StorageCenter;

    internal class RegistryHelper
    {
        private const string StartTicksRegName = "DeleteSvcStartTicks";
        private const string RequestTimeoutRegName = "DeleteSvcRequestTimeout";
        private const string TopLimitRegName = "DeleteSvcTopLimit";
        private const string IntervalRegName = "DeleteSvcStartEndInterval"; // in hours
        private const string RetryCountRegName = "DeleteSvcRetryCount"; // num of times we have retried from current start time

        // Default details
        private const int DefaultRequestTimeout = (60 * 60 * 1000); // in milliseconds (ie: 1 hr)
        private const int DefaultTopLimit = 5000; // records
        private const int DefaultInterval = 168; // in hours (ie: 7 days)
        /// <summary>
        /// This is set once, when the type is first used. It is one year before that moment, not
        /// before each call.
        /// </summary>
        private static long defaultStartTicks = (DateTime.Now.AddYears(-1)).Ticks; // 1 yr prior

        // Fetch the config values to use
        public static void FetchValues(out long startTicks, out int requestTimeout, out int topLimit, out long interval)
        {
            if (!Int64.TryParse(OnPremise.getRegistryValue(StartTicksRegName), out startTicks))
            {
                startTicks = RegistryHelper.defaultStartTicks;
                OnPremise.setRegistryValue(StartTicksRegName, startTicks.ToString());
            }

            if (!Int32.TryParse(OnPremise.getRegistryValue(RequestTimeoutRegName), out requestTimeout))
            {
                requestTimeout = DefaultRequestTimeout;
                OnPremise.setRegistryValue(RequestTimeoutRegName, requestTimeout.ToString());
            }

            if (!Int32.TryParse(OnPremise.getRegistryValue(TopLimitRegName), out topLimit))
            {
                topLimit = DefaultTopLimit;
                OnPremise.setRegistryValue(TopLimitRegName, topLimit.ToString());
            }

            if (!Int64.TryParse(OnPremise.getRegistryValue(IntervalRegName), out interval))
            {
                interval = DefaultInterval;
                OnPremise.setRegistryValue(IntervalRegName, interval.ToString());
            }
            // The interval is stored in hours and returned in seconds. For example, the default
            // 168 becomes 604800.
            interval = interval * 60 * 60; // seconds for easy comparison
        }

        // Increment the retry count
        public static int IncrementRetryCount(long newStartTicks)
        {
            int retryCount = 0;
            long currentStartTicks;
            // The count goes up only when the stored start ticks equal newStartTicks and a stored
            // count parses. For example, stored ticks T with count 2 and new T gives 3. A
            // different start, or an unreadable count, gives 0. This method does not store
            // newStartTicks itself.
            if (Int64.TryParse(OnPremise.getRegistryValue(StartTicksRegName), out currentStartTicks)
                && currentStartTicks == newStartTicks
                && Int32.TryParse(OnPremise.getRegistryValue(RetryCountRegName), out retryCount))
            {
                retryCount++;
            }

            OnPremise.setRegistryValue(RetryCountRegName, retryCount.ToString());
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational, string.Format("RegistryHelper::IncrementRetryCount - CurrentStartTicks: {0}, ", currentStartTicks) +
                string.Format("newStartTicks: {0}, updated retryCount: {1}", newStartTicks, retryCount));

            return retryCount;
        }

        public static void ResetRetryCount()
        {
            OnPremise.setRegistryValue(RetryCountRegName, 0.ToString());
        }

        public static void StoreStartTicks(long startTicks)
        {
            OnPremise.setRegistryValue(StartTicksRegName, startTicks.ToString());
        }
    }
}

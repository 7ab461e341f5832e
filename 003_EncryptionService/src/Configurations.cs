/*
 * Exposes the service's numeric and text settings from the application's appSettings section. Each
 * property reads the value again on every access; Convert.ToInt32 turns a missing key into 0 and
 * throws on non-numeric text.
 */
using System;
using System.Configuration;

namespace EncryptionService
{
    public static class Configurations
    {
        public static int FileBatchSize => Convert.ToInt32((ConfigurationManager.AppSettings["FileBatchSize"]));

        public static int MaximumRetryCount => Convert.ToInt32((ConfigurationManager.AppSettings["MaximumRetryCount"]));

        /// <summary>
        /// Whole hours; the init timer multiplies this into milliseconds, so 2 gives 7,200,000 ms.
        /// </summary>
        public static int TimerInHours => Convert.ToInt32((ConfigurationManager.AppSettings["startup-timer-in-hours"]));
        public static int EncryptionTimerValue => Convert.ToInt32((ConfigurationManager.AppSettings["EncryptionTimerValueInMs"]));

        public static int EnqueueItemMaximumRetryCount => Convert.ToInt32((ConfigurationManager.AppSettings["EnqueueItemMaximumRetryCount"]));

        public static int QueueCreationMaximumRetryCount => Convert.ToInt32((ConfigurationManager.AppSettings["QueueCreationMaximumRetryCount"]));
        public static string SentryServiceUrl => ConfigurationManager.AppSettings["SentryServiceUrl"];
    }
}

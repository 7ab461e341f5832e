/*
 * Health result for the upload queue, holding its length and a queue age timestamp.
 */
using System;
using MeldaRix.StorageCenter.BusinessLogic.Enums;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels
{
    public class UploadQueueHealth : Health
    {
        public int QueueLength { get; set; }
        public DateTime QueueAge { get; set; }
        /// <summary>
        /// Whole minutes from QueueAge to local now, truncated toward zero and recomputed on every
        /// read; 90.9 minutes gives 90, and a future QueueAge gives a negative value.
        /// </summary>
        public int MinutesBehind => (int)DateTime.Now.Subtract(this.QueueAge).TotalMinutes;

        public UploadQueueHealth(HealthStatus status, int queueLength, DateTime queueAge, string statusString) : base(status, statusString)
        {
            QueueLength = queueLength;
            QueueAge = queueAge;
        }
    }
}

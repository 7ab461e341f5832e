/*
 * Runtime state for a queue producer task: a retry count, a start date and a last run time. The
 * count and date are init-only properties, so code that must change them later uses SetRetryCount
 * or SetStartDate. Those methods write the field and return the value implicitly converted to
 * VoidCallResult.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class FileDeleteQueueProducerTaskState : ComponentStateBase
    {
        #region Runtime state backing members

        private int _retryCount;
        /// <summary>
        /// Starts one year before the local time at which the object is built.
        /// </summary>
        private DateTime _startDate = DateTime.Now.AddYears(-1);

        #endregion

        #region Runtime state

        public int RetryCount
        {
            get { return _retryCount; }
            init { _retryCount = value; }
        }

        public DateTime StartDate
        {
            get { return _startDate; }
            init { _startDate = value; }
        }

        public DateTime? LastRunTime { get; set; }

        #endregion

        #region Setters

        public VoidCallResult SetRetryCount(int value)
        {
            return _retryCount = value;
        }

        public VoidCallResult SetStartDate(DateTime value)
        {
            return _startDate = value;
        }

        #endregion
    }
}

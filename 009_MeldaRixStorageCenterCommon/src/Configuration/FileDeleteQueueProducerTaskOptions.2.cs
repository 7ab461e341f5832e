using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// Options for the task that fills the file delete queue. The Set methods overwrite init-only
    /// values after construction.
    /// </summary>
    public class FileDeleteQueueProducerTaskOptions : ServiceTaskOptionsBase
    {
        #region Options backing members

        private int _httpRequestTimeout;
        /// <summary>
        /// Without configuration the retrieve interval defaults to seven days.
        /// </summary>
        private TimeSpan _retrieveInterval = TimeSpan.FromDays(7);
        private int _topLimitItemsPerRequest;

        #endregion

        #region Options

        /// <summary>
        /// Gets or sets the HTTP Connection Request Timeout (seconds) when calling MeldaRix Admin Service.
        /// </summary>
        public int HttpRequestTimeout
        {
            get { return _httpRequestTimeout; }
            init { _httpRequestTimeout = value; }
        }

        public bool PopulateQueueOnAllNodes { get; init; }

        /// <summary>
        /// Gets or sets The amount of days to clear the recycle bin in MeldaRix.
        /// </summary>
        public int RecycleBinRetentionDays { get; init; }

        /// <summary>
        /// Gets or sets The number of items that shall be retrieved per each MeldaRix API request.
        /// </summary>
        public int TopLimitItemsPerRequest
        {
            get { return _topLimitItemsPerRequest; }
            init { _topLimitItemsPerRequest = value; }
        }

        public TimeSpan RetrieveInterval
        {
            get { return _retrieveInterval; }
            init { _retrieveInterval = value; }
        }

        #endregion

        #region Setters

        /// <summary>
        /// Assigns the backing field directly, so code can change the value after the init accessor
        /// is no longer available; the assigned int converts to the returned VoidCallResult.
        /// </summary>
        public VoidCallResult SetHttpRequestTimeout(int httpRequestTimeout)
        {
            return _httpRequestTimeout = httpRequestTimeout;
        }

        /// <summary>
        /// Like the other setters, this stores the value as given with no range check, so zero or a
        /// negative count is accepted.
        /// </summary>
        public VoidCallResult SetTopLimitItemsPerRequest(int topLimitItemsPerRequest)
        {
            return _topLimitItemsPerRequest = topLimitItemsPerRequest;
        }

        public VoidCallResult SetRetrieveInterval(TimeSpan retrieveInterval)
        {
            return _retrieveInterval = retrieveInterval;
        }

        #endregion
    }
}

/*
 * Persists the delete-queue producer's retry count, start date and last run time.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileDeleteQueueProducerTaskState : ComponentStateBase
{
    private int _retryCount;
    /// <summary>
    /// Computed for each instance at construction as local time one year back; it applies unless
    /// the initialiser or SetStartDate replaces it.
    /// </summary>
    private DateTime _startDate = DateTime.Now.AddYears(-1);

    public int RetryCount
    {
        get => _retryCount;
        init => _retryCount = value;
    }

    public DateTime StartDate
    {
        get => _startDate;
        init => _startDate = value;
    }

    public DateTime? LastRunTime { get; set; }

    public VoidCallResult SetRetryCount(int value) => _retryCount = value;

    public VoidCallResult SetStartDate(DateTime value) => _startDate = value;
}

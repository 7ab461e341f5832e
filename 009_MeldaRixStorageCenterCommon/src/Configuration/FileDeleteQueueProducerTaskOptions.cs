/*
 * Settings for the task that fills the file delete queue. The timeout, item limit and retrieve
 * interval each have an init accessor and a Set method that write one backing field, so they can
 * change after construction. Node population and recycle-bin retention are init-only.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileDeleteQueueProducerTaskOptions : ServiceTaskOptionsBase
{
    private int _httpRequestTimeout;
    private int _topLimitItemsPerRequest;
    /// <summary>
    /// http request timeout in ms
    /// </summary>
    public int HttpRequestTimeout { get => _httpRequestTimeout; init => _httpRequestTimeout = value; }

    public bool PopulateQueueOnAllNodes { get; init; }

    public int RecycleBinRetentionDays { get; init; }

    public int TopLimitItemsPerRequest { get => _topLimitItemsPerRequest; init => _topLimitItemsPerRequest = value; }
    /// <summary>
    /// Defaults to seven days when neither the initialiser nor SetRetrieveInterval provides a
    /// value.
    /// </summary>
    private TimeSpan _retrieveInterval = TimeSpan.FromDays(7);

    public TimeSpan RetrieveInterval { get => _retrieveInterval; init => _retrieveInterval = value; }

    public VoidCallResult SetHttpRequestTimeout(int httpRequestTimeout) => _httpRequestTimeout = httpRequestTimeout;

    public VoidCallResult SetTopLimitItemsPerRequest(int topLimitItemsPerRequest) => _topLimitItemsPerRequest = topLimitItemsPerRequest;

    public VoidCallResult SetRetrieveInterval(TimeSpan retrieveInterval) => _retrieveInterval = retrieveInterval;
}

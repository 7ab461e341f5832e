/*
 * Holds the DLP scan task's settings: the ICAP request-modification URL, a size limit, excluded
 * extensions and nested ICAP client and queue settings. Unlike the antivirus options, it has no
 * command-line scanner settings.
 */
using System;
using System.Linq;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class DlpFileScanTaskOptions : ServiceTaskOptionsBase
{
    private string? _icapReqModUrl;
    public string? IcapReqModUrl
    {
        get => _icapReqModUrl;
        init => _icapReqModUrl = value;
    }

    public string? ExcludedExtensions { get; init; }
    public long MaxFileSize { get; init; }

    public string[] GetExcludedExtensions()
    {
        // Normalises entries the same way as the antivirus options, so "Doc;.TXT" yields ".doc"
        // and ".txt".
        return ExcludedExtensions
                   ?.Split([',', ';', ':'], StringSplitOptions.RemoveEmptyEntries)
                   .Select(v => $".{v.Trim().TrimStart('.').ToLower()}")
                   .ToArray() ??
               [];
    }

    public VoidCallResult SetIcapReqModUrl(string url) => _icapReqModUrl = url;

    public IcapClientOptions IcapClientSettings { get; set; } = new();

    public IcapQueueOptions QueueSettings { get; init; } = new();
}

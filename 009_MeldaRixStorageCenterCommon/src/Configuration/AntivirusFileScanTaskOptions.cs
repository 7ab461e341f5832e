/*
 * Holds the antivirus scan task's settings: the ICAP response-modification URL, a size limit,
 * excluded extensions and nested ICAP client, queue and command-line scanner settings. The URL can
 * be replaced after construction through SetIcapRespModUrl.
 */
using System;
using System.Linq;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class AntivirusFileScanTaskOptions : ServiceTaskOptionsBase
{
    private string? _icapRespModUrl;
    public string? IcapRespModUrl
    {
        get => _icapRespModUrl;
        init => _icapRespModUrl = value;
    }

    public string? ExcludedExtensions { get; init; }
    public long MaxFileSize { get; init; }
    public bool UseCommandLineScanner { get; init; }

    public string[] GetExcludedExtensions()
    {
        // Splits on comma, semicolon or colon and turns each entry into a lower-case extension
        // with a leading dot; " exe; .PDF,,zip" yields ".exe", ".pdf" and ".zip", and null yields
        // an empty array.
        return ExcludedExtensions
                   ?.Split([',', ';', ':'], StringSplitOptions.RemoveEmptyEntries)
                   .Select(v => $".{v.Trim().TrimStart('.').ToLower()}")
                   .ToArray() ??
               [];
    }

    public VoidCallResult SetIcapRespModUrl(string? url) => _icapRespModUrl = url;

    public IcapClientOptions IcapClientSettings { get; set; } = new();

    public IcapQueueOptions QueueSettings { get; init; } = new();

    public CommandLineScannerSettings CommandLineScannerSettings { get; init; } = new();
}

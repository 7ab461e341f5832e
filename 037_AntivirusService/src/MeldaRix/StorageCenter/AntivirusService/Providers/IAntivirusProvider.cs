/*
 * Tags each file classification provider with a type so the scan task can pick one from
 * configuration.
 */
using MeldaRix.Libraries.ScanService.Models;

namespace MeldaRix.StorageCenter.AntivirusService.Providers;

public enum AntivirusProviderType
{
    CommandLine = 0,
    Icap
}

public interface IAntivirusProvider : IFileClassificationProvider
{
    AntivirusProviderType Type { get; }
}

using System.Runtime.CompilerServices;
using MeldaRix.StorageCenter.Common.Infrastructure;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaRix.Libraries.Tests;

/// <summary>
/// V6Config reads its component files once, from where CommonAppFolders points when it is first
/// used; so the whole test run gets one throw-away root before any test touches the library.
/// </summary>
internal static class TestRoot
{
    public static string Path { get; private set; } = string.Empty;

    public static string StorageLocation => System.IO.Path.Combine(Path, "storage");

    [ModuleInitializer]
    internal static void Init()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "meldarix-libraries-tests-" + Guid.NewGuid().ToString("N"));
        CommonAppFolders.SetRoot(Path);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(StorageLocation);
        // The settings all programs of a machine share (the defaults beside the program are not
        // found under Mono's test runner); the component's own file is written on the first change.
        var defaults = File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(TestRoot).Assembly.Location)!, "default.settings.json"));
        File.WriteAllText(System.IO.Path.Combine(CommonAppFolders.ConfigsFolder, "common.settings.json"),
            defaults.Replace("\"storage-center\": {", "\"storage-center\": { \"StorageLocation\": \"" + StorageLocation.Replace("\\", "\\\\") + "\","));
    }
}

using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.Common.Tests;

/// <summary>
/// A throw-away CommonAppFolders root; tests that move the root share this collection so they
/// never run side by side.
/// </summary>
public sealed class TempRoot : IDisposable
{
    public TempRoot()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sc-common-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
        CommonAppFolders.SetRoot(Path);
    }

    public string Path { get; }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public class CommonAppFoldersCollection
{
    public const string Name = "CommonAppFolders";
}

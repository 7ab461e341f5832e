/*
 * Checks how storage locations are screened before anything is written to them. The program's own
 * folder counts as a protected root and is refused by Validate and by EnsureValidForWrite. Overlap
 * is tested in both directions and folder by folder, not by comparing name prefixes. A syntax
 * check, run alone, classifies empty, relative, device-name, trailing-dot-or-space and stream
 * paths.
 */
using System.Runtime.InteropServices;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.Common.Tests;

public class StorageLocationSecurityPolicyTests
{
    /// <summary>
    /// The root of the temp folder's volume, for example "C:\" on Windows or "/" elsewhere.
    /// Building paths from it keeps them absolute on any platform.
    /// </summary>
    private static readonly string Root = Path.GetPathRoot(Path.GetTempPath())!;

    [Fact]
    public void Protected_root_and_folders_around_it_are_refused()
    {
        var programFolder = AppContext.BaseDirectory;
        // The policy must list AppContext.BaseDirectory exactly as given, or the test below would
        // not be testing a protected root.
        Assert.Contains(programFolder, StorageLocationSecurityPolicy.GetProtectedRoots());

        var result = StorageLocationSecurityPolicy.Validate(programFolder);

        Assert.False(result.IsValid);
        Assert.Equal(StorageLocationValidationFailure.ProtectedPathOverlap, result.Failure);
        Assert.Throws<UnauthorizedAccessException>(() => StorageLocationSecurityPolicy.EnsureValidForWrite(programFolder));
    }

    [Fact]
    public void Paths_overlap_both_ways_but_not_by_name_prefix()
    {
        var protectedRoot = Path.Combine(Root, "Program Files");

        Assert.True(StorageLocationSecurityPolicy.PathsOverlap(Path.Combine(protectedRoot, "data"), protectedRoot));
        // A parent of a protected folder overlaps too, since storing at the parent would put the
        // protected folder inside the storage location.
        Assert.True(StorageLocationSecurityPolicy.PathsOverlap(Root, protectedRoot));
        // A trailing separator names the same folder and must not escape the check.
        Assert.True(StorageLocationSecurityPolicy.PathsOverlap(protectedRoot + Path.DirectorySeparatorChar, protectedRoot));
        // "Program FilesX" starts with the protected name but is a sibling folder, so a plain
        // string prefix comparison would wrongly refuse it.
        Assert.False(StorageLocationSecurityPolicy.PathsOverlap(Path.Combine(Root, "Program FilesX"), protectedRoot));
    }

    [Theory]
    [InlineData("", StorageLocationValidationFailure.Empty)]
    [InlineData("data/store", StorageLocationValidationFailure.InvalidPath)]
    [InlineData("{root}data/NUL.txt", StorageLocationValidationFailure.UnsupportedPath)]
    [InlineData("{root}data/store. ", StorageLocationValidationFailure.UnsupportedPath)]
    [InlineData("{root}data/store:stream", StorageLocationValidationFailure.UnsupportedPath)]
    [InlineData("{root}data/store", StorageLocationValidationFailure.None)]
    public void Syntax_check_refuses_aliases_and_streams(string candidate, StorageLocationValidationFailure expected)
    {
        // The {root} placeholder is replaced with the volume root, so "{root}data/store" becomes,
        // for example, "/data/store" and is absolute on every platform.
        var result = StorageLocationSecurityPolicy.ValidateSyntax(candidate.Replace("{root}", Root));

        Assert.Equal(expected, result.Failure);
        Assert.Equal(expected == StorageLocationValidationFailure.None, result.IsValid);
    }
}

/*
 * Exercises the storage helpers. SplitFile cuts a file into headed chunks and joins them back, and
 * SplitFileName lists the parts of a chunked name. PathSelector builds file paths and keys under
 * an account and refuses bad ones. V6Config reads the shared settings file and writes a change
 * back. Files go under TestRoot, and the last test puts the storage location back as it found it.
 */
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using Split = MeldaRix.Libraries.StorageCenter.SplitFile;

namespace MeldaRix.Libraries.Tests;

public class StorageTests
{
    [Fact]
    public void SplitFile_splits_a_file_into_headed_chunks_and_joins_them_back()
    {
        // Each run gets its own folder, so chunks from earlier runs cannot be picked up.
        var dir = Directory.CreateDirectory(Path.Combine(TestRoot.Path, "split-" + Guid.NewGuid().ToString("N"))).FullName;
        var input = Path.Combine(dir, "input.bin");
        var data = new byte[250];
        // Seed 7 makes the 250 bytes the same on every run.
        new Random(7).NextBytes(data);
        File.WriteAllBytes(input, data);

        // 140-byte chunks hold a 40-byte header and 100 bytes of data.
        var pieces = Split.SplitFile.Split(input, 140, Path.Combine(dir, "part#of*.bin"));

        // 250 bytes in 100-byte data slots give three chunks of 100, 100 and 50; "#" and "*" in
        // the pattern become the chunk number and the total, as in part1of3.bin.
        Assert.Equal(new[] { "part1of3.bin", "part2of3.bin", "part3of3.bin" }, pieces.Select(Path.GetFileName));
        // The first chunk must carry the header's magic constant.
        Assert.True(Split.SplitFile.HasMagicConstant(pieces[0]));
        var header = Split.SplitFileHeader.FromByteArray(File.ReadAllBytes(pieces[2]))!;
        // The last file's header numbers its chunk 2 although its name says 3, carries 50 data
        // bytes and records the full 250-byte size.
        Assert.Equal((2, 3, 50u, 250ul), (header.ChunkNumber, header.TotalChunks, header.ChunkSize, header.TotalFileSize));
        var output = Path.Combine(dir, "output.bin");
        // Reconstruct returns the number of bytes written, which must match the original size.
        Assert.Equal(250ul, Split.SplitFile.Reconstruct(pieces, output));
        Assert.Equal(data, File.ReadAllBytes(output));
    }

    [Fact]
    public void SplitFileName_lists_the_chunks_of_a_name_with_underscores_and_leaves_other_paths_whole()
    {
        // Given one part, ch_2_2, the whole set of two part paths comes back, first part first.
        Assert.Equal(new[] { @"bk\ch_1_2_my_report.bin", @"bk\ch_2_2_my_report.bin" }, Split.SplitFileName.GetMultiPartFilePaths(@"bk\ch_2_2_my_report.bin"));
        // An underscore in a folder name alone does not make the path multi-part, so it comes back
        // unchanged.
        Assert.Equal(new[] { @"research_notes\a.bin" }, Split.SplitFileName.GetMultiPartFilePaths(@"research_notes\a.bin"));
    }

    [Fact]
    public void PathSelector_puts_a_file_under_its_account_and_refuses_a_bad_account()
    {
        const string account = "a1b2c3d4-0000-4000-8000-123456789abc";

        // No config service is configured, so the one-folder layout is used.
        Assert.Equal(account + @"\fo5f7a2b9c", PathSelector.Instance.MakeFilePath(account, "fo5f7a2b9c"));
        // The key uses "/" where the file path uses "\".
        Assert.Equal(account + "/fo5f7a2b9c", PathSelector.Instance.MakeFileKey(account, "fo5f7a2b9c"));
        // An account containing ".." is refused before any path is built.
        Assert.Throws<InvalidPathException>(() => PathSelector.Instance.MakeFilePath(@"a..\b1c2d3-0000-4000-8000-123456789abc", "f"));
        Assert.Throws<InvalidPathException>(() => PathSelector.Instance.MakeFilePath("b1b2c3d4-0000-4000-8000-123456789abc", "f"));
    }

    [Fact]
    public void V6Config_reads_the_component_file_and_writes_a_change_back()
    {
        // The file that a writable V6Config update persists to, checked below to see that the
        // change reached disk.
        var file = Path.Combine(MeldaRix.StorageCenter.Common.Infrastructure.CommonAppFolders.ConfigsFolder, "storage-center.settings.json");

        // Read from the machine's shared settings.
        Assert.Equal("http://127.0.0.1:5080/", V6Config.Get<StorageCenterOptions>().StorageCenterUrl);
        // Only the prefix is compared, so the stored location may extend the test root's storage
        // folder.
        Assert.StartsWith(TestRoot.StorageLocation, V6Config.Get<StorageCenterOptions>().StorageLocation);

        var moved = Path.Combine(TestRoot.Path, "moved");
        // TryUpdate's result is used both as the pass test and, through ToString, as the failure
        // message.
        var result = V6Config.GetWritable<StorageCenterOptions>().TryUpdate(o => o.SetStorageLocation(moved));

        Assert.True(result, result.ToString());
        Assert.Contains("moved", File.ReadAllText(file));
        Assert.StartsWith(moved, V6Config.Get<StorageCenterOptions>().StorageLocation);
        // Puts the test storage location back so later tests read the original setting; the result
        // is not checked.
        V6Config.GetWritable<StorageCenterOptions>().TryUpdate(o => o.SetStorageLocation(TestRoot.StorageLocation));
    }
}

/*
 * Holds a check-in/check-out request's paths, owner, user id and timestamp, and each path setter
 * turns forward slashes into backslashes.
 */
namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class CicoRequestsPayload
{
    private string? _filePath;
    private string? _parentPath;
    private string? _oldFilePath;

    public string? FilePath
    {
        get => _filePath;
        // Null stays null, and "docs/a/b.txt" is stored as "docs\a\b.txt"; the other two path
        // setters work the same way.
        set => _filePath = value?.Replace('/', '\\');
    }

    public string? ParentPath
    {
        get => _parentPath;
        set => _parentPath = value?.Replace('/', '\\');
    }

    public string? OldFilePath
    {
        get => _oldFilePath;
        set => _oldFilePath = value?.Replace('/', '\\');
    }

    public string? Owner { get; set; }

    public string? SFUserId { get; set; }

    public bool TemporaryOperation { get; set; }

    public required DateTime TimeStamp { get; set; }
}

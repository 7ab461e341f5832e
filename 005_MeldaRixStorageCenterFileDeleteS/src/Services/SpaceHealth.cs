/*
 * Checks whether the drive holding the configured storage location has more free space than a
 * configured threshold in GB. GetSpaceHealth takes the location's path root, reads free bytes from
 * Win32 or DriveInfo, stores them in FreeSpace and compares the GB value with the threshold.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;

public class SpaceHealth
{
    private readonly StorageCenterOptions _scOptions;
    private readonly DiskSpaceThresholdCleanupTaskOptions _options;

    /// <summary>
    /// Zero means not yet loaded; the getter then copies the option value in.
    /// </summary>
    private double _DiskSpaceDropoutThresholdGB = 0;
    private const long OneGB = 1 << 30;

    public SpaceHealth(IOptionsSnapshot<StorageCenterOptions> scOptions,
        IOptionsSnapshot<DiskSpaceThresholdCleanupTaskOptions> options)
    {
        _scOptions = scOptions.Value;
        _options = options.Value;
    }

    [DllImport("kernel32", SetLastError = true)]
    public static extern int GetDiskFreeSpaceEx(string? lpDirectoryName,
        ref long lpFreeBytesAvailable,
        ref long lpTotalNumberOfBytes,
        ref long lpTotalNumberOfFreeBytes);

    private long FreeSpace { get; set; }
    private double DiskSpaceDropoutThresholdGB
    {
        get
        {
            // If the configured threshold is itself 0, the option is read again on every call and
            // 0 is returned.
            if (_DiskSpaceDropoutThresholdGB == 0)
                _DiskSpaceDropoutThresholdGB = _options.DiskSpaceDropoutThreshold;
            return _DiskSpaceDropoutThresholdGB;
        }
    }


    /// <summary>
    /// Example: 5,368,709,120 free bytes / 1,073,741,824 gives 5.0 GB.
    /// </summary>
    private double FreeGBs => FreeSpace / (double)OneGB;

    public bool GetSpaceHealth()
    {
        // A null location is turned into an empty string, and a path with no root also yields an
        // empty root; both throw below.
        var pathRoot = Path.GetPathRoot(_scOptions.StorageLocation) ?? string.Empty;

        if (string.IsNullOrEmpty(pathRoot))
        {
            throw new ArgumentNullException("Path root is null or empty", nameof(pathRoot));
        }

        // A root such as "D:" becomes "D:\".
        if (!pathRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            pathRoot = $"{pathRoot}{Path.DirectorySeparatorChar}";
        }

        long freeBytesAvailable = 0;
        long freeSpace = 0;
        long totalSpace = 0;
        // kernel32 exists only on Windows; elsewhere DriveInfo gives the same total free bytes.
        if (!OperatingSystem.IsWindows())
        {
            freeSpace = new DriveInfo(pathRoot).TotalFreeSpace;
        }
        else if (GetDiskFreeSpaceEx(pathRoot, ref freeBytesAvailable, ref totalSpace, ref freeSpace) == 0)
        {
            throw new IOException(
                $"GetDiskFreeSpaceEx returned failure with an error code of {Marshal.GetLastWin32Error()}");
        }

        FreeSpace = freeSpace;
        // The comparison is strict: free space exactly equal to the threshold returns false.
        return FreeGBs > DiskSpaceDropoutThresholdGB;
    }
}

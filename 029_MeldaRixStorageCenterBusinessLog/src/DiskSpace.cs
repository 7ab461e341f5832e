using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.StorageCenter.BusinessLogic
{
  public class DiskSpace
  {
    private static readonly ILogger<DiskSpace> _logger = new SzcLogger<DiskSpace>();

    /// <summary>
    /// This binds the ANSI entry point of the native call.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExA")]
    static extern long GetDiskFreeSpaceEx(string lpDirectoryName, out long lpFreeBytesAvailableToCaller, out long lpTotalNumberOfBytes, out long lpTotalNumberOfFreeBytes);

    // Assume drive size is not going to change
    public static long TotalSpace { get; set; }

    /// <summary>
    /// Returns bytes, or -1 on any failure, including the Windows-plus-Mono case. On Unix it
    /// returns the space available to the caller. On Windows it returns total free bytes, and only
    /// the drive part such as "C:" is passed unless the path starts with a backslash. A path
    /// shorter than two characters therefore fails and yields -1.
    /// </summary>
    public static long PortableGetFreeSpace(string path)
    {
        try
        {
            if (Libraries.Compatibility.IsUnix)
            {
                // On Linux and OSX, use the mono unix library, which calls into os-level calls to get
                // available free space (see UnixDriveInfo.cs in the source code of the mono project)
                var type = System.Type.GetType("Mono.Unix.UnixDriveInfo, Mono.Posix, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                var drive = System.Activator.CreateInstance(type, new object[] { path });
                return (long) type.InvokeMember("AvailableFreeSpace", BindingFlags.GetProperty, null, drive, new object[] { });
            }
            if (Libraries.Compatibility.IsWindows && Libraries.Compatibility.IsMono)
            {
                // There is not yet a decent way to get this information on Mono.
                // The code above does not work when you are not root on nix.
                // The code below works, but only on Windows.
                throw new NotImplementedException("This version of DiskSpace.PortableGetFreeSpace() is not implemented for Windows and Mono!");
            }

            // On Windows use the native library call
            if ((int)GetDiskFreeSpaceEx(path.StartsWith("\\") ? path : path.Substring(0, 2), out var free, out var total, out var totalFree) == 0)
                return -1;
            // TotalSpace is only updated here, so it stays 0 until this Windows branch has run.
            TotalSpace = total;
            return totalFree;
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Could not get free space");
            return -1;
        }
    }

    /// <summary>
    /// Sums file lengths in bytes in parallel. An empty directory gives 0. A null directory or any
    /// enumeration failure, such as access denied, gives -1, so callers must check for a negative
    /// result.
    /// </summary>
    public static long GetDirectorySize(DirectoryInfo dirInfo, bool includeSubDir) // startDirectory, search recursively
    {
      if (dirInfo == null)
      {
          _logger.LogError("Could not get directory size for null directory");
          return -1;
      }
      try
      {
        return dirInfo.EnumerateFiles("*", includeSubDir ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).AsParallel().Sum(file => file.Length);
      }
      catch (Exception error)
      {
        _logger.LogError(error, "Could not get directory size of {DirFullName}, (include subdirectories - {IncludeSubDir})", dirInfo.FullName, includeSubDir);
        return -1;
      }
    }

  }
}

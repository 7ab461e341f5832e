using System;
using System.IO;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services;

/// <summary>
/// Owns the exclusive FileStream of one locked file, and disposing it releases the OS handle.
/// </summary>
public class LockInfo : IDisposable
{
    public string Owner { get; set; }

    public FileStream FileStream { get; set; }

    /// <summary>
    /// Backstop for a LockInfo dropped without Dispose.
    /// </summary>
    ~LockInfo()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        FileStream?.Dispose();
        // Nulling the stream makes a repeated Dispose a no-op.
        FileStream = null;
    }
}

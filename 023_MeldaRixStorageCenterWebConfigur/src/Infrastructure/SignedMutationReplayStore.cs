/*
 * Records nonces of signed requests as files in a shared directory, so that each nonce is accepted
 * once within a time window. TryClaim holds an exclusive lock file for its whole run and checks
 * the request timestamp. It then rejects a nonce that already has a claim file, removes expired
 * claims at most once a minute, and writes a new claim holding its expiry time. The lock file also
 * stores the last cleanup time beside its bitwise complement as a consistency check.
 */
using System.Diagnostics;

namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure;

/// <summary>Shared durable replay store.</summary>
public sealed class SignedMutationReplayStore
{
    private const int MaximumClaims = 100000;
    private const int CleanupIntervalSeconds = 60;
    private readonly string _directory;
    private readonly TimeProvider _clock;

    public SignedMutationReplayStore(string directory, TimeProvider? clock = null)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)) throw new ArgumentException("The replay directory must be an absolute shared directory.", nameof(directory));
        _directory = directory;
        _clock = clock ?? TimeProvider.System;
    }
    public bool TryClaim(string nonce, long timestamp)
    {
        using var storeLock = AcquireLock();
        var now = _clock.GetUtcNow();
        // Accepts timestamps within 300 seconds of now in either direction: with now at 1000, a
        // timestamp of 700 passes and 699 is refused.
        if (Math.Abs(now.ToUnixTimeSeconds() - timestamp) > 300) return false;
        var nowSeconds = now.ToUnixTimeSeconds();
        var lastCleanup = ReadCleanupTime(storeLock);
        // A clock more than 600 seconds behind the recorded cleanup time throws, instead of
        // judging claims against it.
        if (nowSeconds < lastCleanup - 600) throw new IOException("Replay store clock moved backwards after cleanup.");
        if (nonce is not null && nonce.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar }) >= 0) return false;
        var claim = Path.GetFullPath(Path.Combine(_directory, nonce + ".claim"));
        // The resolved claim must sit directly in the store directory, so a nonce cannot place its
        // file anywhere else.
        if (!string.Equals(Path.GetDirectoryName(claim), Path.TrimEndingDirectorySeparator(Path.GetFullPath(_directory)), StringComparison.Ordinal)) return false;
        if (File.Exists(claim)) return false;
        var claims = Directory.GetFiles(_directory, "*.claim");
        var count = claims.Length;
        if (lastCleanup == 0 || nowSeconds - lastCleanup >= CleanupIntervalSeconds)
        {
            foreach (var existing in claims)
            {
                if (!long.TryParse(File.ReadAllText(existing), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var expires)) throw new IOException("Replay store contains an invalid claim.");
                // NumberStyles.None allows only digits, so a claim with a sign or spaces throws. A
                // claim is deleted once its stored expiry is below now.
                if (expires < nowSeconds) { WriteCleanupTime(storeLock, Math.Max(lastCleanup, nowSeconds)); File.Delete(existing); --count; }
            }
            WriteCleanupTime(storeLock, Math.Max(lastCleanup, nowSeconds));
        }
        if (count >= MaximumClaims) throw new IOException("Replay store capacity exhausted.");
        var pending = Path.Combine(_directory, ".pending-claim");
        using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        { writer.Write((timestamp + 900).ToString(System.Globalization.CultureInfo.InvariantCulture)); writer.Flush(); stream.Flush(true); }
        // The claim name is given only to a file whose content has already been flushed to disk.
        File.Move(pending, claim);
        return true;
    }
    private static long ReadCleanupTime(FileStream storeLock)
    {
        // An empty lock file marks first use and is set to cleanup time 0, which forces a cleanup
        // pass.
        if (storeLock.Length == 0) { WriteCleanupTime(storeLock, 0); return 0; }
        if (storeLock.Length != 16) throw new IOException("Replay store clock state is invalid.");
        storeLock.Position = 0;
        using var reader = new BinaryReader(storeLock, System.Text.Encoding.UTF8, leaveOpen: true);
        var value = reader.ReadInt64();
        var inverse = reader.ReadInt64();
        if (inverse != ~value || value < 0) throw new IOException("Replay store clock state is invalid.");
        return value;
    }
    private static void WriteCleanupTime(FileStream storeLock, long value)
    {
        storeLock.Position = 0;
        using var writer = new BinaryWriter(storeLock, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(value); writer.Write(~value); writer.Flush(); storeLock.Flush(true);
    }
    private FileStream AcquireLock()
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            // Retries every 20 ms while another holder keeps the file open, and after 5 seconds
            // lets the IOException escape. A missing directory fails at once.
            try { return new FileStream(Path.Combine(_directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when (ex is not DirectoryNotFoundException && timer.Elapsed < TimeSpan.FromSeconds(5)) { Thread.Sleep(20); }
        }
    }
}

/*
 * Reads six kinds of data from a Windows access token through GetTokenInformation, flattens them
 * into one canonical text and returns its SHA-256 hash as lowercase hex. Compute drives the flow;
 * every reader goes through GetTokenInformationBuffer, which returns unmanaged memory the reader
 * must free in a finally block. List readers check the reported entry count against the returned
 * buffer size before walking entries, and the lists are sorted before joining so the hash does not
 * depend on the order Windows returns them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Computes a stable fingerprint of the Windows security context owned by the supplied access token.
/// The fingerprint binds a persisted OS-protected value to authentication, membership, privilege, and
/// token-ownership state without embedding customer folder, file, domain, or account values.
/// </summary>
public static class WindowsAuthContextFingerprint
{
    /// <summary>
    /// The Win32 code GetTokenInformation sets when the buffer is too small; the sizing call in
    /// GetTokenInformationBuffer requires exactly this code.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>Computes the hash for the supplied access token and a host-owned authentication type.</summary>
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Callers must supply a Windows access token; the method reads platform token APIs.")]
    public static string Compute(IntPtr accessToken, string? authenticationType)
    {
        if (accessToken == IntPtr.Zero)
        {
            throw new ArgumentException("Windows access token is required.", nameof(accessToken));
        }

        // Only AuthenticationId, TokenType and ImpersonationLevel feed the hash, so TokenId and
        // ModifiedId changes leave it unchanged; the buffer is freed right after the struct is
        // copied out.
        var statisticsPtr = GetTokenInformationBuffer(accessToken, TokenInformationClass.TokenStatistics, out _);
        TokenStatistics statistics;
        try
        {
            statistics = Marshal.PtrToStructure<TokenStatistics>(statisticsPtr);
        }
        finally
        {
            Marshal.FreeHGlobal(statisticsPtr);
        }

        var elevationType = ReadInt32TokenInformation(accessToken, TokenInformationClass.TokenElevationType);
        var integrity = ReadSidAndAttributesTokenInformation(accessToken, TokenInformationClass.TokenIntegrityLevel);
        var groups = ReadSidAndAttributesTokenInformationList(accessToken, TokenInformationClass.TokenGroups);
        var restrictedGroups = ReadSidAndAttributesTokenInformationList(accessToken, TokenInformationClass.TokenRestrictedSids);
        var privileges = ReadPrivileges(accessToken);
        // Fields are joined as key:value pairs separated by |, list values sorted ordinally; a
        // null authenticationType and an empty one produce the same text.
        var canonical = new StringBuilder()
            .Append("authenticationId:").Append(FormatLuid(statistics.AuthenticationId))
            .Append("|authenticationType:").Append(authenticationType ?? string.Empty)
            .Append("|tokenType:").Append(statistics.TokenType.ToString(CultureInfo.InvariantCulture))
            .Append("|impersonationLevel:").Append(statistics.ImpersonationLevel.ToString(CultureInfo.InvariantCulture))
            .Append("|elevationType:").Append(elevationType.ToString(CultureInfo.InvariantCulture))
            .Append("|integrity:").Append(integrity)
            .Append("|groups:").Append(string.Join(",", groups.OrderBy(value => value, StringComparer.Ordinal)))
            .Append("|restrictedGroups:").Append(string.Join(",", restrictedGroups.OrderBy(value => value, StringComparer.Ordinal)))
            .Append("|privileges:").Append(string.Join(",", privileges.OrderBy(value => value, StringComparer.Ordinal)));

        using var sha256 = SHA256.Create();
        // Yields 64 lowercase hex characters from the 32 hash bytes, with BitConverter's dashes
        // stripped.
        return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()))).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the first four bytes of the returned buffer as an int; Compute uses it for the
    /// elevation type.
    /// </summary>
    private static int ReadInt32TokenInformation(IntPtr token, TokenInformationClass informationClass)
    {
        var buffer = GetTokenInformationBuffer(token, informationClass, out _);
        try
        {
            return Marshal.ReadInt32(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Formatting happens before the finally frees the buffer because the SID pointer
    /// GetTokenInformation returns points into that same buffer.
    /// </summary>
    private static string ReadSidAndAttributesTokenInformation(IntPtr token, TokenInformationClass informationClass)
    {
        var buffer = GetTokenInformationBuffer(token, informationClass, out _);
        try
        {
            return FormatSidAndAttributes(Marshal.PtrToStructure<SidAndAttributes>(buffer));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The buffer starts with a 32-bit count followed by the entries; TokenGroupsHeader gives the
    /// first entry's padded offset, e.g. 8 in a 64-bit process where each SidAndAttributes is 16
    /// bytes.
    /// </summary>
    private static IList<string> ReadSidAndAttributesTokenInformationList(IntPtr token, TokenInformationClass informationClass)
    {
        var buffer = GetTokenInformationBuffer(token, informationClass, out var bufferLength);
        try
        {
            var count = unchecked((uint)Marshal.ReadInt32(buffer));
            var entryOffset = Marshal.OffsetOf<TokenGroupsHeader>(nameof(TokenGroupsHeader.FirstGroup)).ToInt32();
            var entrySize = Marshal.SizeOf<SidAndAttributes>();
            // Checked before the list is sized or any entry read, so the loop stays inside the
            // returned buffer.
            ValidateEntryCount(count, entryOffset, entrySize, bufferLength);
            var values = new List<string>((int)count);
            for (var index = 0; index < count; index++)
            {
                var entry = Marshal.PtrToStructure<SidAndAttributes>(IntPtr.Add(buffer, entryOffset + index * entrySize));
                values.Add(FormatSidAndAttributes(entry));
            }

            return values;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Same walk as the group list using TokenPrivilegesHeader; LuidAndAttributes is 12 bytes at
    /// offset 4, so three privileges need at least 40 bytes. Each entry becomes the 16-digit LUID,
    /// a colon and the 8-digit attribute mask.
    /// </summary>
    private static IList<string> ReadPrivileges(IntPtr token)
    {
        var buffer = GetTokenInformationBuffer(token, TokenInformationClass.TokenPrivileges, out var bufferLength);
        try
        {
            var count = unchecked((uint)Marshal.ReadInt32(buffer));
            var entryOffset = Marshal.OffsetOf<TokenPrivilegesHeader>(nameof(TokenPrivilegesHeader.FirstPrivilege)).ToInt32();
            var entrySize = Marshal.SizeOf<LuidAndAttributes>();
            ValidateEntryCount(count, entryOffset, entrySize, bufferLength);
            var values = new List<string>((int)count);
            for (var index = 0; index < count; index++)
            {
                var entry = Marshal.PtrToStructure<LuidAndAttributes>(IntPtr.Add(buffer, entryOffset + index * entrySize));
                values.Add(FormatLuid(entry.Luid) + ":" + entry.Attributes.ToString("x8", CultureInfo.InvariantCulture));
            }

            return values;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Produces the SID text, a colon and the attributes as 8 hex digits; the ConvertSidToStringSid
    /// string is released with LocalFree even when reading it throws.
    /// </summary>
    private static string FormatSidAndAttributes(SidAndAttributes value)
    {
        if (!ConvertSidToStringSid(value.Sid, out var stringSid))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to read Windows access-token SID.");
        }

        string sid;
        try
        {
            sid = Marshal.PtrToStringUni(stringSid) ?? throw new InvalidOperationException("Windows returned an invalid access-token SID.");
        }
        finally
        {
            LocalFree(stringSid);
        }

        return $"{sid}:{value.Attributes.ToString("x8", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// High part first, each as 8 hex digits: HighPart 0 and LowPart 0x1a2b give 0000000000001a2b;
    /// a negative HighPart prints its two's-complement bits.
    /// </summary>
    private static string FormatLuid(Luid value) => value.HighPart.ToString("x8", CultureInfo.InvariantCulture) + value.LowPart.ToString("x8", CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero count passes without checking the offset. Dividing the space after the offset by the
    /// entry size avoids computing count * entrySize, so a huge count fails here instead of
    /// overflowing; 72 bytes with offset 8 and 16-byte entries allows at most 4.
    /// </summary>
    private static void ValidateEntryCount(uint count, int offset, int entrySize, int bufferLength)
    {
        if (count == 0)
        {
            return;
        }

        if (offset > bufferLength || count > (bufferLength - offset) / entrySize)
        {
            throw new InvalidOperationException("Windows returned invalid token information.");
        }
    }

    /// <summary>
    /// The sizing call with no buffer must fail with ErrorInsufficientBuffer and a positive length;
    /// a buffer of that size is then allocated and filled. The caller owns the returned memory and
    /// must release it with FreeHGlobal; bufferLength ends as the length the second call reported.
    /// </summary>
    private static IntPtr GetTokenInformationBuffer(IntPtr token, TokenInformationClass informationClass, out int bufferLength)
    {
        if (GetTokenInformation(token, informationClass, IntPtr.Zero, 0, out bufferLength))
        {
            throw new InvalidOperationException("Windows returned an unexpected empty token-information buffer.");
        }

        var lastError = Marshal.GetLastWin32Error();
        if (lastError != ErrorInsufficientBuffer || bufferLength <= 0)
        {
            throw new Win32Exception(lastError, "Unable to read Windows access-token information.");
        }

        var buffer = Marshal.AllocHGlobal(bufferLength);
        if (!GetTokenInformation(token, informationClass, buffer, bufferLength, out bufferLength))
        {
            // Captured before freeing the buffer so the exception carries the failing call's error
            // code.
            lastError = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(lastError, "Unable to read Windows access-token information.");
        }

        return buffer;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        TokenInformationClass informationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr stringSid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Values are the Windows TOKEN_INFORMATION_CLASS numbers and must match them exactly.
    /// </summary>
    private enum TokenInformationClass
    {
        TokenElevationType = 18,
        TokenGroups = 2,
        TokenIntegrityLevel = 25,
        TokenPrivileges = 3,
        TokenRestrictedSids = 11,
        TokenStatistics = 10
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LuidAndAttributes
    {
        public Luid Luid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// This and TokenPrivilegesHeader are never read whole; they exist so Marshal.OffsetOf yields
    /// the padded offset of the first entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenGroupsHeader
    {
        public uint GroupCount;
        public SidAndAttributes FirstGroup;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivilegesHeader
    {
        public uint PrivilegeCount;
        public LuidAndAttributes FirstPrivilege;
    }

    /// <summary>
    /// Field order and sizes follow the native TOKEN_STATISTICS layout because PtrToStructure
    /// copies by position; unread fields keep the later offsets right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenStatistics
    {
        public Luid TokenId;
        public Luid AuthenticationId;
        public long ExpirationTime;
        public int TokenType;
        public int ImpersonationLevel;
        public uint DynamicCharged;
        public uint DynamicAvailable;
        public uint GroupCount;
        public uint PrivilegeCount;
        public Luid ModifiedId;
    }
}

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Protects secrets kept in settings (passphrases, keys, account names) for this machine, as
/// Base64 text. Uses DPAPI (machine scope) on Windows. Off Windows both builds (the .NET Framework
/// one under Mono too) use ASP.NET Core data protection with its key ring in the configs folder,
/// shared by every program of the product.
/// </summary>
public static class PlatformEncryption
{
    private const string ApplicationName = "MeldaRix.StorageCenter";
    private const string Purpose = "MeldaRix.StorageCenter.Common.Security.PlatformEncryption";

    public static string ProtectBase64(this string value)
    {
        if (value is null)
            throw new ArgumentNullException(nameof(value));

        return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Throws FormatException for text that is not Base64 and CryptographicException for data
    /// this machine did not protect.
    /// </summary>
    public static string UnprotectBase64(this string b64String)
    {
        if (b64String is null)
            throw new ArgumentNullException(nameof(b64String));

        return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(b64String)));
    }

    private static bool UseDpapi => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static byte[] Protect(byte[] data) =>
        UseDpapi ? DpapiProtect(data) : GetDataProtector().Protect(data);

    private static byte[] Unprotect(byte[] data) =>
        UseDpapi ? DpapiUnprotect(data) : GetDataProtector().Unprotect(data);

    // Kept apart so ProtectedData is touched only on Windows.
    private static byte[] DpapiProtect(byte[] data) =>
#pragma warning disable CA1416
        ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
#pragma warning restore CA1416

    private static byte[] DpapiUnprotect(byte[] data) =>
#pragma warning disable CA1416
        ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
#pragma warning restore CA1416

    private static readonly object Sync = new();
    private static string? _keyFolder;
    private static IDataProtector? _protector;

    /// <summary>
    /// The key folder follows CommonAppFolders, so a moved root gets its own key ring.
    /// </summary>
    private static IDataProtector GetDataProtector()
    {
        var keyFolder = Path.Combine(CommonAppFolders.ConfigsFolder, "keys");

        lock (Sync)
        {
            if (_protector is null || _keyFolder != keyFolder)
            {
                Directory.CreateDirectory(keyFolder);

                var provider = new ServiceCollection()
                    .AddDataProtection()
                    .SetApplicationName(ApplicationName)
                    .PersistKeysToFileSystem(new DirectoryInfo(keyFolder))
                    .Services
                    .BuildServiceProvider()
                    .GetRequiredService<IDataProtectionProvider>();

                _protector = provider.CreateProtector(Purpose);
                _keyFolder = keyFolder;
            }

            return _protector;
        }
    }
}

/*
 * Reports whether the process runs under the Windows service control manager or as a systemd
 * service; either case yields true.
 */
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Hosting.Systemd;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

public static class PlatformUtils
{
    public static bool IsRunAsService()
    {
        var isWindows = WindowsServiceHelpers.IsWindowsService();
        var isLinux = SystemdHelpers.IsSystemdService();

        return isWindows || isLinux;
    }
}

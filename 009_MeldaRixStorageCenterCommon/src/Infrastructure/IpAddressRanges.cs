using System.Net;
using System.Net.Sockets;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

/// <summary>
/// Pure IP-literal classification helpers shared across services.
/// Centralises the private / CGN range checks so any behavioural
/// change lands in a single place.
/// </summary>
public static class IpAddressRanges
{
    /// <summary>
    /// True for any IPv4 inside an RFC1918 private range:
    /// 10.0.0.0/8, 172.16.0.0/12, or 192.168.0.0/16. IPv4-mapped IPv6
    /// addresses are unwrapped before classification.
    /// </summary>
    public static bool IsRfc1918(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        // Native IPv6 addresses always return false.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;

        var b = address.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>
    /// True for any IPv4 inside the RFC 6598 Carrier-Grade NAT range
    /// 100.64.0.0/10 (100.64.0.0 - 100.127.255.255). IPv4-mapped IPv6
    /// addresses are unwrapped before classification.
    /// </summary>
    public static bool IsCgnat(IPAddress address)
    {
        // The address must not be null. Mapped addresses are unwrapped as in IsRfc1918.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;

        var b = address.GetAddressBytes();
        return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
    }
}

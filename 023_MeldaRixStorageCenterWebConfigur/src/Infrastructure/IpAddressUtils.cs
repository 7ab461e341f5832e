using System.Net;
using System.Net.Sockets;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure
{
	/// <summary>
	/// Canonical IP classification helpers for the SZC Config Service.
	/// </summary>
	public static class IpAddressUtils
	{
		/// <summary>
		/// Returns true if <paramref name="ip"/> is the local machine (IPv4 or IPv6 loopback),
		/// or is null. Normalizes IPv4-mapped-to-IPv6 (e.g. ::ffff:127.0.0.1).
		/// </summary>
		public static bool IsLoopback(IPAddress? ip)
		{
			if (ip == null)
			{
				return true;
			}

			if (ip.IsIPv4MappedToIPv6)
			{
				ip = ip.MapToIPv4();
			}

			return ip.Equals(IPAddress.Loopback) || ip.Equals(IPAddress.IPv6Loopback);
		}

		/// <summary>
		/// Returns true if <paramref name="ip"/> is loopback, IPv4 RFC 1918,
		/// link-local IPv6 (fe80::/10), or unique-local IPv6 (fc00::/7).
		/// </summary>
		public static bool IsPrivateNetwork(IPAddress? ip)
		{
			if (ip == null)
			{
				return true;
			}
			if (IsLoopback(ip))
				return true;
			if (ip.IsIPv4MappedToIPv6)
				ip = ip.MapToIPv4();
			if (IsLoopback(ip))
				return true;
			if (ip.AddressFamily == AddressFamily.InterNetwork)
				return IpAddressRanges.IsRfc1918(ip);
			if (ip.AddressFamily == AddressFamily.InterNetworkV6)
			{
				// Examples: fe80:: and febf:: are link-local, fec0:: is not. fc00:: and fd12:: are
				// unique-local.
				byte[] b = ip.GetAddressBytes();
				// Link-local fe80::/10 — first 10 bits are 1111 1110 10
				if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return true;
				// Unique-local fc00::/7 — first 7 bits are 1111 110
				if ((b[0] & 0xFE) == 0xFC) return true;
			}
			// This is reached for IPv6 addresses outside those ranges and for other address
			// families.
			return false;
		}
	}
}

/*
 * Exposes a DNS host-entry lookup, the local host name and a local IP address string through an
 * interface.
 */
using System.Net;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.SystemWrapper;

public interface IDns
{
    IPHostEntry GetHostEntry(string Hostname);
    string GetHostName();
    string GetLocalIpAddress();
}

/*
 * Puts host lookup, the host name and the local IP address behind an interface.
 */
using System.Net;

namespace CICOHostLibrary.SystemWrapper
{
    public interface IDns
    {
        IPHostEntry GetHostEntry(string hostname);
        string GetHostName();
        string GetLocalIpAddress();
    }
}

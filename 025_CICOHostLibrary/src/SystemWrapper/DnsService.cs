using log4net;
using System;
using System.CodeDom;
using System.Net;
using System.Net.Sockets;

namespace CICOHostLibrary.SystemWrapper
{
    /// <summary>
    /// Provides functionality to fetch the hosts DNS
    /// </summary>
    public class DnsService : IDns
    {
        private static ILog log = LogManager.GetLogger(typeof(DnsService));
        /// <summary>
        /// This is cached in a static for the life of the process, so later address changes are not
        /// picked up; a failed lookup is not cached and is retried on the next call.
        /// </summary>
        private static string _localIPAddress = null;
        /// <summary>
        /// Get host entry
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns>IPHostEntry</returns>

        public IPHostEntry GetHostEntry(string hostname)
        {
            return Dns.GetHostEntry(hostname);
        }

        /// <summary>
        /// Get host name
        /// </summary>
        /// <returns>string: Host name</returns>
        public string GetHostName()
        {
            return Dns.GetHostName();
        }


        /// <summary>
        /// Get Local Ip address for current machine
        /// </summary>
        /// <returns>(IPv4) for the localhost</returns>
        public string GetLocalIpAddress()
        {
            if (_localIPAddress == null)
            {
                try
                {
                    var host = Dns.GetHostEntry(Dns.GetHostName());
                    foreach (var ip in host.AddressList)
                    {
                        // The first IPv4 address in the host entry's list is used, and IPv6
                        // addresses are skipped.
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            _localIPAddress = ip.ToString();
                            break;
                        }
                    }
                    if (_localIPAddress == null)
                    {
                        // Thrown inside the try so that it is logged by the catch below and then
                        // rethrown to the caller.
                        throw new Exception("No network adapters with an IPv4 address in the system!");
                    }
                }
                catch (Exception e)
                {
                    log.Error($"CICOHostLibrary.BackgroundWorkers.FileProcessor failed: {e}");
                    throw;
                }

            }
            return _localIPAddress;
        }
    }
}

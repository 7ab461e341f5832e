/*
 * Wraps System.Net.Dns behind IDns. Host lookups pass straight through, while the local IPv4
 * address is resolved once and then cached in a field.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.SystemWrapper
{
    public class DnsService : IDns
    {
        private string _localIPAddress;
        private readonly ILogger<DnsService> _logger;


        public DnsService(ILogger<DnsService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IPHostEntry GetHostEntry(string hostname)
        {
            return Dns.GetHostEntry(hostname);
        }

        public string GetHostName()
        {
            return Dns.GetHostName();
        }

        public string GetLocalIpAddress()
        {
            // After one successful lookup, later calls return the stored string. A failed lookup
            // leaves the field null, so the next call tries again.
            if (_localIPAddress is null)
            {
                try
                {
                    var host = Dns.GetHostEntry(Dns.GetHostName());

                    foreach (IPAddress ip in host.AddressList)
                    {
                        // Only IPv4 addresses count, and the first one in AddressList order is
                        // used.
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            _localIPAddress = ip.ToString();
                            break;
                        }
                    }

                    if (_localIPAddress is null)
                    {
                        // Thrown inside the try so the catch below logs it before it is rethrown
                        // to the caller.
                        throw new Exception("No network adapters with an IPv4 address in the system!");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "CICOHostLibrary.BackgroundWorkers.FileProcessor failed");
                    throw;
                }

            }
            return _localIPAddress;
        }
    }
}

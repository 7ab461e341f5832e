using System;

namespace AVScanService
{
    /// <summary>
    /// The zone's antivirus settings: whether ICAP scanning is on, the ICAP RESPMOD address and how
    /// often the queue is scanned. Read through the service's Configuration on every access.
    /// </summary>
    public class ZoneAVConfiguration
    {
        private readonly Configuration _configuration;

        public ZoneAVConfiguration(Configuration configuration)
        {
            _configuration = configuration;
        }

        public bool AVEnabled => _configuration.Get("AVEnabled", false);

        /// <summary>
        /// For example icap://127.0.0.1:1344/avscan.
        /// </summary>
        public string IcapRespmodUri => _configuration.Get("IcapRespmodUri", null);

        public TimeSpan ScanInterval => TimeSpan.FromSeconds(_configuration.Get("ScanIntervalSeconds", 60));
    }
}

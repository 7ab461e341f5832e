using System;
using System.Net;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Outcome of DiscoveryUrlValidator: valid or not, why, and the addresses the host resolved to.
    /// </summary>
    public class DiscoveryUrlValidationResult
    {
        public bool IsValid { get; set; }

        public string Reason { get; set; }

        public IPAddress[] ValidatedAddresses { get; set; }
    }

    /// <summary>
    /// Thrown where a discovery URL fails validation; Reason tells why.
    /// </summary>
    [Serializable]
    public class DiscoveryUrlValidationException : Exception
    {
        public DiscoveryUrlValidationException(string reason) : base(reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }

    /// <summary>
    /// Thrown where discovery would leave through a proxy whose egress policy the admin does not trust.
    /// </summary>
    [Serializable]
    public class DiscoveryProxyPolicyException : Exception
    {
        public DiscoveryProxyPolicyException(string message) : base(message)
        {
        }
    }
}

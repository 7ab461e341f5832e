/*
 * Exception carrying only a message, raised for ICAP protocol and status failures.
 */
using System;


namespace MeldaRix.Libraries.ScanService.ICAP
{
    public class IcapException : Exception
    {
        public IcapException(string message) : base(message)
        {
        }
    }
}

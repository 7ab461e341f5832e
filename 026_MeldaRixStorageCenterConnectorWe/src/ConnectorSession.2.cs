/*
 * Holds the two byte arrays, IV and S, that ConnectorUtils serializes and restores.
 */
using System;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public class ConnectorSession
    {
        public Byte[] IV { get; set; }
        public Byte[] S { get; set; }
    }
}

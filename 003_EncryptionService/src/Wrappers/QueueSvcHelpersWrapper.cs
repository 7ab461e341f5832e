/*
 * Forwards to the static queue-service helpers unchanged, so QueueManager can be tested with a
 * fake implementation of the interface.
 */
using System.Diagnostics.CodeAnalysis;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace EncryptionService.Wrappers
{
    [ExcludeFromCodeCoverage]
    public class QueueSvcHelpersWrapper : IQueueSvcHelpersWrapper
    {
        public string sendQSvcRequest(string op, string param, SFQItem sfqitem, string qname, string qop, int topNumber = 0) 
        {
            return QueueSvcHelpers.sendQSvcRequest(op, param, sfqitem, qname, qop, topNumber);
        }

        public object GetValuesFromJSON(string json_data, string op, string opdata, out string errMessage) 
        {
            // Passes the helper's error text back out through errMessage for the caller to log.
            return QueueSvcHelpers.GetValuesFromJSON(json_data, op, opdata, out errMessage);
        }
    }
}

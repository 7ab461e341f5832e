/*
 * Wraps two calls from the queue service helper library: sending a queue request built from
 * operation names and an SFQItem, with topNumber defaulting to 0, and reading values from JSON.
 */
namespace EncryptionService.Wrappers
{
    public interface IQueueSvcHelpersWrapper
    {
        string sendQSvcRequest(string op, string param, MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.SFQItem sfqitem, string qname, string qop, int topNumber = 0);
        object GetValuesFromJSON(string json_data, string op, string opdata, out string errMessage);
    }
}

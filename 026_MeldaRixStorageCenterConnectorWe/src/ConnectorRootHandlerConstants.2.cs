/*
 * Shared string constants: request-item and cookie keys, one of which, KEY_knownRoots,
 * ConnectorUtils uses, plus a root prefix.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public class ConnectorRootHandlerConstants
    {
        public const string KEY_knownRoots = "knownRoots";
        public const string KEY_rootCookie = "rootCookie";
        public const string KEY_connectorSession = "connectorSession";

        public const string ConnectorRootPrefix = "sfroot";
    }
}

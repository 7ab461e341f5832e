/*
 * Shared key names for the known roots, the root cookie and the connector session, plus the
 * connector root prefix.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared;

public class ConnectorRootHandlerConstants
{
    public const string KEY_knownRoots = "knownRoots";

    public const string KEY_rootCookie = "rootCookie";

    public const string KEY_connectorSession = "connectorSession";

    public const string ConnectorRootPrefix = "sfroot";
}

/*
 * Two byte arrays that ConnectorUtils creates, then serializes into and restores from one
 * encrypted string.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared;

public class ConnectorSession
{
    public byte[] IV { get; set; }

    public byte[] S { get; set; }
}

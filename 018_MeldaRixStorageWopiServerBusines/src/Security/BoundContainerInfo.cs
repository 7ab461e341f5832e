namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using MeldaRix.Storage.Wopi.Models.BaseInfo;

/// <summary>
/// Holds binding metadata for a container.
/// </summary>
public class BoundContainerInfo : BaseContainerInfo
{
    /// <summary>
    /// The container's stream id.
    /// </summary>
    public string StreamId { get; set; }
}

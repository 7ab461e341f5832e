/*
 * Names a file and its lock owner for a release request.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class RequestedFile
{
    public string FilePath { get; set; }

    public string Owner { get; set; }
}

/*
 * Bundles what UploadService.UploadFiles reads: the form files, the target folder, and for raw
 * posts the body stream with its byte count in TotalBytes.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

public class UploadRequest
{
    public UploadParams UploadParams { get; set; }

    public IEnumerable<InputFile> FileControls { get; set; }

    public string TargetPath { get; set; }

    public int TotalBytes { get; set; }

    public Stream InputStream { get; set; }
}

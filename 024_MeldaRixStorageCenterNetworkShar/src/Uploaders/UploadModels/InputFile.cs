/*
 * Carries one posted file for UploadService: HasFile gates processing, a ContentLength of zero
 * selects the empty-placeholder path, and FileContent is read and then closed there.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

public class InputFile
{
    public bool HasFile { get; set; }

    public string FileName { get; set; }

    public string FinalHash { get; set; }

    public long ContentLength { get; set; }

    public bool IsEncrypted { get; set; }

    public string MeldaRixFileId { get; set; }

    public Stream FileContent { get; set; }
}

/*
 * Request values for one streaming upload call. Hash checks a single chunk, while FileHash and
 * FileSize complete the job on Finish; a size of -1 means unknown.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class StreamingUploadParams
{ 
    public string? UploadId { get; set; }

    public string? ParentId { get; set; }

    public string? Hash { get; set; }

    public string? Tool { get; set; }

    public bool Finish { get; set; }

    public string? FileHash { get; set; }

    public long FileSize { get; set; }
        
    public bool SkipMD5 { get; set; }
        
    public bool Overwrite { get; set; }     
}

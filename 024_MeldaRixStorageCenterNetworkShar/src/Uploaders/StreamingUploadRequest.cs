/*
 * Bundles one request's parameters with its body. When FileData is set, its content is read;
 * otherwise InputStream is read for TotalBytes. Either stream is rewound to the start before
 * reading, so it must support seeking.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class StreamingUploadRequest
{
    public StreamingUploadParams UploadParams { get; set; }

    public InputFile? FileData { get; set; }
        
    public int TotalBytes { get; set; }
        
    public Stream InputStream { get; set; }

    public StreamingUploadRequest(StreamingUploadParams uploadParams, InputFile? fileData, int totalBytes, Stream inputStream)
    {
        UploadParams = uploadParams;
        FileData = fileData;
        TotalBytes = totalBytes;
        InputStream = inputStream;
    }
}

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    /// <summary>
    /// Reports how far a streaming upload request has progressed.
    /// </summary>
    public enum StreamingUploadStatus
    {
        //Request was valid and processed correcly by the upload service
        Ok,
        //Chunk was receieved successfully
        ChunkReceived,
        //Request was a valid Finish request and was called
        Finish,
        //Request was invalid
        Failed
    }
}

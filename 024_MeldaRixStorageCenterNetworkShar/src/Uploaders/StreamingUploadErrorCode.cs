namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    /// <summary>
    /// Reasons a streaming upload can fail, either in validation or during processing.
    /// </summary>
    public enum StreamingUploadErrorCode
    {
        FileNameMissing,
        FileHashMissing,
        FileSizeMissing,
        TargetPathMissing,
        UnauthorizedAccess,
        NullChunkReceived,
        ChunkHashMismatch,
        NoFilesProcessed,
        FileAlreadyExists,
        /// <summary>
        /// Catch-all for failures not covered by the specific codes above.
        /// </summary>
        UnexpectedException,
        /// <summary>
        /// A new version of the file may not be written now (the site answers Conflict with the details).
        /// </summary>
        FileVersionNotAllowed
    }
}

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// Provides a light wrapper around parameters used by <see cref="IUploader"/> during the configuration stage.
/// </summary>
public class UploaderConfiguration
{
    /// <summary>
    /// Gets or sets the MeldaRix item id of the parent folder to put the file(s) in.
    /// </summary>
    public string SfItemId { get; set; }

    /// <summary>
    /// Gets or sets the name of the file being uploaded.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the file content length in bytes.
    /// </summary>
    /// <remarks>
    /// If length is unknown, use -1.
    /// </remarks>
    public long FileSize { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the post should be treated as a standard raw posting instead of as a multipart form.
    /// </summary>
    public bool Raw { get; set; }

    /// <summary>
    /// Gets or sets the batch ID, used to aggregate uploads to multiple files into a single "event" on the server (can be null, guid will be generated).
    /// </summary>
    public string BatchId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this upload is the last thread in a series of upload operations (always true if you're not doing multiple threads or uploads).
    /// </summary>
    public bool IsBatchLast { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the upload should be resumable (all chunks keyed to the same id).
    /// </summary>
    /// <remarks>
    /// "Offline" uploads are by definition resumable.
    /// </remarks>
    public bool CanResume { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the upload should attempt to resume (ignored if CanResume is false).
    /// </summary>
    public bool StartOver { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating the mnemonic name of the tool posting (i.e. Outlook, Salesforce, .NET API).
    /// </summary>
    public string Tool { get; set; } = "apiv3";

    /// <summary>
    /// Gets or sets a value indicating whether this file should overwrite an existing file of the same name/path, if it exists.
    /// </summary>
    public bool Overwrite { get; set; } = true;

    /// <summary>
    /// Gets or sets the title of the file.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets arbitrary free-form details/description of the file (used for versioning).
    /// </summary>
    public string Details { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this method is the result of a "Send File" operation (if <c>true</c>, calls back the appropriate API/web service to notify of this event).
    /// </summary>
    public bool IsSend { get; set; }

    /// <summary>
    /// Gets or sets the unique ID that represents a collection of files that were sent via <see cref="IsSend"/>.
    /// </summary>
    public string SendGuid { get; set; }

    /// <summary>
    /// Gets or sets the operation id to log against when operation notifications are made.
    /// </summary>
    public string OpId { get; set; }

    /// <summary>
    /// Gets or sets the number of concurrent upload threads used to perform uploads (only used for Threaded uploads).
    /// </summary>
    public int ThreadCount { get; set; } = 4;

    /// <summary>
    /// Gets or sets the desired response format of the transfer.
    /// </summary>
    public string ResponseFormat { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to send email notification.
    /// </summary>
    public bool Notify { get; set; }
}

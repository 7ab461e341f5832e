namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

/// <summary>
/// Base for every upload method. Configure copies the configuration, resolves the target folder,
/// then hands over to the derived OnPostConfigure and returns its result.
/// </summary>
public abstract class Uploader : IUploader
{
    private IFileUtility _fileUtility;

    /// <summary>
    /// A method that will happen once the uploader has been configured via <see cref="IUploader.Configure"/>.
    /// </summary>
    /// <remarks>
    /// At this point, all the configuration parameters should have been set.  The idea is to provide
    /// a hook for derived types to execute anything that wasn't available via the Configure methods.
    /// <para>Intended to be overridden in derived types, if required.</para>
    /// <para>It is guaranteed that Method is set prior to this method being called.</para>
    /// </remarks>
    public abstract bool OnPostConfigure();

    /// <inheritdoc />
    public UploadMethod Method { get; protected set; }

    /// <inheritdoc />
    public string UploadId { get; protected set; }

    /// <inheritdoc />
    public Uri PrepareUri { get; protected set; }

    /// <inheritdoc />
    public Uri ChunkUri { get; protected set; }

    /// <inheritdoc />
    public Uri FinishUri { get; protected set; }

    /// <inheritdoc />
    public bool IsResume { get; protected set; }

    /// <inheritdoc />
    public long ResumeIndex { get; protected set; }

    /// <inheritdoc />
    public long ResumeFileSize { get; protected set; }

    /// <inheritdoc />
    public string ResumeFileHash { get; protected set; }

    /// <inheritdoc />
    public string UploadPath { get; protected set; }

    /// <inheritdoc />
    public string ParentId { get; protected set; }

    /// <inheritdoc />
    public bool IsEmptyFile => FileSize <= 0;

    /// <inheritdoc />
    public string FileName { get; set; }

    /// <inheritdoc />
    public long FileSize { get; set; }

    /// <inheritdoc />
    public bool IsRaw { get; set; }

    /// <inheritdoc />
    public string BatchId { get; set; }

    /// <inheritdoc />
    public bool IsBatchLast { get; set; }

    /// <inheritdoc />
    public bool CanResume { get; set; }

    /// <inheritdoc />
    public bool StartOver { get; set; }

    /// <inheritdoc />
    public string Tool { get; set; }

    /// <inheritdoc />
    public bool Overwrite { get; set; }

    /// <inheritdoc />
    public string Title { get; set; }

    /// <inheritdoc />
    public string Details { get; set; }

    /// <inheritdoc />
    public bool IsSend { get; set; }

    /// <inheritdoc />
    public string SendGuid { get; set; }

    /// <inheritdoc />
    public string OpId { get; set; }

    /// <inheritdoc />
    public int ThreadCount { get; set; }

    /// <inheritdoc />
    public string ResponseFormat { get; set; }

    /// <inheritdoc />
    public bool Notify { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Uploader"/> class.
    /// </summary>
    /// <param name="method">The method chosen for use when receiving the file from the client.</param>
    /// <param name="fileUtility">The <see cref="IFileUtility"/> abstraction used to access static helpers; used here
    /// to provide testing injection capabilities.</param>
    public Uploader(UploadMethod method, IFileUtility fileUtility = null)
    {
        Method = method;
        // Tests inject their own utility; otherwise the static helpers are reached through the
        // default wrapper.
        _fileUtility = fileUtility ?? new FileUtilityWrapper();
    }

    /// <inheritdoc />
    public bool Configure(UploaderConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config, "config");

        FileName = config.FileName;
        FileSize = config.FileSize;
        IsRaw = config.Raw;
        BatchId = config.BatchId;
        IsBatchLast = config.IsBatchLast;
        CanResume = config.CanResume;
        StartOver = config.StartOver;
        Tool = config.Tool;
        Overwrite = config.Overwrite;
        Title = config.Title;
        Details = config.Details;
        IsSend = config.IsSend;
        SendGuid = config.SendGuid;
        OpId = config.OpId;
        ThreadCount = config.ThreadCount;
        ResponseFormat = config.ResponseFormat;
        Notify = config.Notify;

        // A null batch id becomes a full guid. ThreadedUploader only replaces an empty string, so
        // every path ends with a batch id.
        if (BatchId == null)
        {
            BatchId = Guid.NewGuid().ToString();
        }

        // Resume state is always reset here; a derived OnPostConfigure may set it afterwards
        // through the protected setters.
        IsResume = false;
        ResumeIndex = 0;
        ResumeFileSize = 0;
        ResumeFileHash = string.Empty;

        // UploadPath and ParentId must be set before OnPostConfigure, which appends a trailing
        // backslash to the path and puts the id into the URIs.
        UploadPath = _fileUtility.GetDecryptedFolderPathById(config.SfItemId);
        ParentId = config.SfItemId;

        // Must stay last, because the derived hook reads every property assigned above.
        return OnPostConfigure();
    }

    /// <inheritdoc />
    public UploadSpecification GetSpecification(ODataContext context)
    {
        // ResumeFileSize is exposed to clients as ResumeOffset.
        return new UploadSpecification {
            Context = context,
            Method = Method,
            PrepareUri = PrepareUri,
            ChunkUri = ChunkUri,
            FinishUri = FinishUri,
            IsResume = IsResume,
            ResumeIndex = ResumeIndex,
            ResumeOffset = ResumeFileSize,
            ResumeFileHash = ResumeFileHash,
        };
    }
}

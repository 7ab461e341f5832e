using UploadMethod = MeldaRix.Api.Models.UploadMethod;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// Primary factory method for <see cref="IUploader"/> derived types.
/// </summary>
/// <remarks>
/// Types will be created as appropriate with the pattern of "Type: {API-Version}Uploader".
/// i.e. v2.4 and below have "StandardUploader", "StreamedUploader" and "ThreadedUploader".
/// Future versions will be "StandardUploaderV5" and so on.
/// </remarks>
public class UploaderFactory : IUploaderFactory
{
    public IUploader Create(UploadMethod method)
    {
        switch (method)
        {
            case UploadMethod.Standard:
                return new StandardUploader();
            case UploadMethod.Threaded:
                return new ThreadedUploader();
            case UploadMethod.Streamed:
                return new StreamedUploader();
            default:
                // Unknown methods give null rather than an exception, so callers must check the
                // result.
                return null;
        }
    }

    /// <inheritdoc />
    public IUploader Create(string method)
    {
        // A null string throws at ToLower. Numeric text such as "7" also parses, and if it matches
        // no case it falls through to null.
        if (System.Enum.TryParse(method.ToLower(), true, out UploadMethod uploadMethod))
        {
            return Create(uploadMethod);
        }

        return null;
    }
}

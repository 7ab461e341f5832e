/*
 * Creates an uploader from an upload method given as a string or an enum.
 */
using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public interface IUploaderFactory
    {
        IUploader Create(string method);

        IUploader Create(UploadMethod method);
    }
}

/*
 * Declares an uploader with configure and post-configure steps that produces an upload
 * specification for a context.
 */
using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public interface IUploader
    {
        bool Configure(UploaderConfiguration config);

        UploadSpecification GetSpecification(ODataContext context);

        bool OnPostConfigure();
    }
}

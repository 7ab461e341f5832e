/*
 * Declares a resumable upload that can load its status file, save itself and describe itself as a
 * string.
 */
using System.Xml.Serialization;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels
{
    public interface IResumableUpload
    {
        void LoadStatusFile();

        void Save();

        string ToString();
    }
}

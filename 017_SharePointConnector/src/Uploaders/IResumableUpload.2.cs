/*
 * Contract for an upload whose status is loaded from a file and saved.
 */
using System.Net.Http;

namespace SharePointConnector.Uploaders
{
    public interface IResumableUpload
    {
        void LoadStatusFile();
        void Save();
        string ToString();
    }
}

/*
 * Declares a single operation that deletes the directory at a given path.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public interface IFileManager
    {
        void DeleteDirectory(string path);
    }
}

/*
 * Declares writing an object to a path and reading it back as T.
 */
namespace MeldaRix.Libraries.StorageCenter.FileOperations
{
    public interface IFileOperations
    {
        void WriteFile(string filePath, object item);
        T ReadFile<T>(string filePath);
    }
}

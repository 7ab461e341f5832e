/*
 * Contract for deleting a file only when it is present.
 */
namespace MeldaRix.Libraries.SystemIOUtils
{
    public interface IFileUtils
    {
        void DeleteFileIfExists(string filePath);
    }
}

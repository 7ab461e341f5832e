/*
 * Contract for creating a directory only when it is absent.
 */
namespace MeldaRix.Libraries.SystemIOUtils
{
    public interface IDirectoryUtils
    {
        void CreateDirectoryIfNotExists(string directoryPath);
    }
}

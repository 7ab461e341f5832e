/*
 * Contract for checking whether a file path is a path traversal.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Utils;

public interface IFilePathValidator
{
    bool IsPathTraversal(string filePath);
}

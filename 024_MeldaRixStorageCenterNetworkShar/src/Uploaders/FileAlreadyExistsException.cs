/*
 * Exception type with no message or data of its own, used when an upload's target file name is
 * already taken.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// Exception returned if you already have a file of the same name that you're trying to upload over,
/// and overwrite isn't set to true.
/// </summary>
public class FileAlreadyExistsException : System.Exception
{
    public FileAlreadyExistsException() { }
}

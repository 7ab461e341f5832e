/*
 * Declares a one-method contract that maps a given path string to another path string.
 */
namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

public interface IServerWrapper
{
    string MapPath(string path);
}

/*
 * Declares a single path-mapping call; implementations decide how paths map.
 */
using System.Security.Principal;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface IServerWrapper
    {
        string MapPath(string path);
    }
}

/*
 * Maps a relative path into the running assembly's directory. One leading slash is dropped so that
 * Path.Combine keeps that directory as the base.
 */
using System.IO;
using System.Reflection;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class CoreServerWrapper : IServerWrapper
    {
        public string MapPath(string path)
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, path.StartsWith("/") || path.StartsWith("\\") ? path.Substring(1) : path);
        }
    }
}

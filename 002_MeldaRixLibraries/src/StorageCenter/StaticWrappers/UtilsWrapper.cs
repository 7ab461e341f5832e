using System.Collections.Specialized;

namespace MeldaRix.Libraries.StorageCenter.StaticWrappers
{
    public interface IUtilsWrapper
    {
        string GetAuthURL(string url, NameValueCollection serverParameters, NameValueCollection clientParameters, NameValueCollection formKeys);
    }

    /// <summary>
    /// Instance access to the static Utils, so callers can be given a substitute.
    /// </summary>
    public class UtilsWrapper : IUtilsWrapper
    {
        public string GetAuthURL(string url, NameValueCollection serverParameters, NameValueCollection clientParameters, NameValueCollection formKeys)
        {
            return Utils.GetAuthURL(url, serverParameters, clientParameters, formKeys);
        }
    }
}

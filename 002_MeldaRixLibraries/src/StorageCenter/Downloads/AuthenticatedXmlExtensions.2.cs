using MeldaRix.Libraries.RemoteStorage;

namespace MeldaRix.Libraries.StorageCenter.Downloads
{ 
    /// <summary>
    /// Read fixed paths under /MeldaRixDownloadInfo from the authenticated download XML.
    /// </summary>
    public static class AuthenticatedXmlExtensions
    {
        public static string GetBatchId(this AuthenticatedXml axml)
        {
            return axml["/MeldaRixDownloadInfo/BatchID"];
        }

        public static string GetBaseUrl(this AuthenticatedXml axml)
        {
            return axml["/MeldaRixDownloadInfo/BaseUrl"];
        }
    }
}

using MeldaRix.Libraries.RemoteStorage;

namespace MeldaRix.Libraries.StorageCenter.Downloads
{
    /// <summary>
    /// Reads fixed paths under the MeldaRixDownloadInfo root of the authenticated download XML.
    /// </summary>
    public static class AuthenticatedXmlExtensions
    {
        /// <summary>
        /// Fetches BatchID from AuthenticatedXml
        /// </summary>
        /// <param name="axml">AuthenticatedXml</param>
        /// <returns>BatchID</returns>
        public static string GetBatchId(this AuthenticatedXml axml)
        {
            return axml[@"/MeldaRixDownloadInfo/BatchID"];
        }

        /// <summary>
        /// Fetches BaseUrl from AuthenticatedXml
        /// </summary>
        /// <param name="axml">AuthenticatedXml</param>
        /// <returns>BaseUrl</returns>
        public static string GetBaseUrl(this AuthenticatedXml axml)
        {
            // DownloadRequestValidator treats an empty result as no base URL and falls back to the
            // auth service.
            return axml[@"/MeldaRixDownloadInfo/BaseUrl"];
        }
    }
}

namespace NetworkShareConnector.CICO
{
    /// <summary>
    /// Abstracts client creation so the wrapper can be tested without a live service.
    /// </summary>
    public interface ICICOHostServiceClientFactory
    {
        /// <summary>
        /// Creates CICOHostServiceClient object using the cico endpoint uri.
        /// </summary>
        /// <param name="allowImpersonation">Mark if the CICOHostServiceClient needs to have impersonation</param>
        /// <returns>Instance of CICOHostServiceClient class.</returns>
        CICOHostServiceClient GetCicoServiceClient(bool allowImpersonation);
    }
}

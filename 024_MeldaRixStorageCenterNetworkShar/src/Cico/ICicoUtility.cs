namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico
{
    /// <summary>
    /// The ICicoUtility interface.
    /// </summary>
    public interface ICicoUtility
    {
        /// <summary>
        /// Gets the endpoint from registry and saves it in class variable.
        /// </summary>
        /// <returns></returns>
        bool RefreshCICOEndpoint(out string errorMessage);

        /// <summary>
        /// Throws on configuration errors. RefreshCICOEndpoint wraps this call and turns the
        /// failure into an error message.
        /// </summary>
        void RefreshCicoEndpointFromRegistry();

        /// <summary>
        /// Gets the CICO endpoint, loading it from the registry when it is not yet set.
        /// </summary>
        /// <returns></returns>
        string GetCicoEndpoint();

        /// <summary>
        /// Gates the read and release operations in CicoService.
        /// </summary>
        bool IsCICOEnabled();
    }
}

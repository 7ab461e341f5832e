using Microsoft.AspNetCore.Authentication;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Authentication
{
    /// <summary>
    /// The option type to override the challenge/forbidden implementations.
    /// </summary>
    public class SCAuthSchemeOptions : AuthenticationSchemeOptions
    {
        /// <summary>
        /// The scheme being used in the authentication.
        /// </summary>
        public string Scheme { get; set; }

        /// <summary>
        /// Configure the handler to validate by zone hash
        /// </summary>
        public SCAuthSchemeOptions ConfigureZoneHash()
        {
            // The string matches the name given to SCAuthorize on the upload status endpoint. Each
            // Configure method returns this so calls can be chained.
            this.Scheme = "ZoneHash";
            return this;
        }

        /// <summary>
        /// Configure the handler to use the maintenance scheme
        /// </summary>
        public SCAuthSchemeOptions ConfigureMaintenance()
        {
            this.Scheme = "Maintenance";
            return this;
        }

        /// <summary>
        /// Configure the handler to validate by NetScaler in-path authentication.
        /// </summary>
        public SCAuthSchemeOptions ConfigureNetScaler()
        {
            this.Scheme = "NetScaler";
            return this;
        }
    }
}

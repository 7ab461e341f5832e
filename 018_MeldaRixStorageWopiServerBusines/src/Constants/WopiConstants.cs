/*
 * Holds the string constants the WOPI endpoints compare against: X-WOPI-Override values for
 * container and ecosystem requests, and one header name.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Constants
{
    /// <summary>
    /// X-WOPI-Override values and header names the WOPI endpoints switch on.
    /// </summary>
    public static class WopiConstants
    {
        public static class ContainerOperation
        {
            public const string CreateChildContainer = "CREATE_CHILD_CONTAINER";
            public const string CreateChildFile = "CREATE_CHILD_FILE";
        }

        public static class EcosystemOperation
        {
            /// <summary>
            /// The field name and its string differ; requests are matched on the string, so the
            /// field name does not affect them.
            /// </summary>
            public const string GetFileWopiSrc = "GET_WOPI_SRC_WITH_ACCESS_TOKEN";
        }

        public static class Headers
        {
            public const string WopiHostNativeFileName = "X-WOPI-HostNativeFileName";
        }
    }
}

// Stands in for the maker's API client SDK: namespaces that the project's files import but take no type
// from. Each holds one internal marker so that the namespace exists.
namespace MeldaRix.Api.Client.Credentials { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Entities.Extensions { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Events { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.FileSystem { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Internal { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Models.Health { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Models.Request { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Security.Authentication.Identity.Pki { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Security.Authentication.OAuth { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Security.Authentication.OAuth2 { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Security.Cryptography.Keys { internal static class NamespaceMarker { } }
namespace MeldaRix.Api.Client.Transfers.DownloadMethods { internal static class NamespaceMarker { } }

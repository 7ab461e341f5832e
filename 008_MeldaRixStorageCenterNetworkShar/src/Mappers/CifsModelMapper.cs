/*
 * Builds an AutoMapper mapper that converts between the API contract models and the API client
 * models in both directions. Each CreateMap pairs types with the same name from the two
 * namespaces, and ReverseMap adds the opposite direction, so one configuration covers both.
 * GetMapper builds a new configuration and mapper on every call, and nothing is cached.
 */
using MeldaRix.Api.Client.Models;
using ClientModels = MeldaRix.Api.Client.Models;
using ContractModels = MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Mappers
{
    /// <summary>
    /// Has no instance state, and all of its members are static.
    /// </summary>
    public class CifsModelMapper
    {
        /// <summary>
        /// Each call compiles the whole configuration again, so callers that keep the returned
        /// mapper avoid paying that cost on every use.
        /// </summary>
        public static AutoMapper.IMapper GetMapper()
        {
            return BuildMap().CreateMapper();
        }

        private static AutoMapper.MapperConfiguration BuildMap()
        {
            // AutoMapper matches properties by name. Nested complex members need their own type
            // maps, which is why component types are registered alongside the types that contain
            // them. The configuration is never checked with AssertConfigurationIsValid, so
            // destination members that match nothing are not reported when it is built.
            return new AutoMapper.MapperConfiguration(config =>
            {
                // ReverseMap builds the client-to-contract direction from the same member
                // matching. For example, one line lets Map work both from a contract Redirection
                // to a client Redirection and back.
                config.CreateMap<ContractModels.Redirection, ClientModels.Redirection>().ReverseMap();
                config.CreateMap<ContractModels.ItemProtocolLink, ClientModels.ItemProtocolLink>().ReverseMap();
                config.CreateMap<ContractModels.PreviewPlatformInfo, ClientModels.PreviewPlatformInfo>().ReverseMap();
                config.CreateMap<ContractModels.EditingPlatformInfo, ClientModels.EditingPlatformInfo>().ReverseMap();
                config.CreateMap<ContractModels.Metadata, ClientModels.Metadata>().ReverseMap();
                config.CreateMap<ContractModels.AccountItemStatusProvider, ClientModels.AccountItemStatusProvider>().ReverseMap();
                config.CreateMap<ContractModels.ItemStatusProvider, ClientModels.ItemStatusProvider>().ReverseMap();
                config.CreateMap<ContractModels.ItemStatus, ClientModels.ItemStatus>().ReverseMap();
                config.CreateMap<ContractModels.SFObjectItemStatus, ClientModels.SFObjectItemStatus>().ReverseMap();
                config.CreateMap<ContractModels.PlanFeatures, ClientModels.PlanFeatures>().ReverseMap();
                config.CreateMap<ContractModels.UserInfo, ClientModels.UserInfo>().ReverseMap();
                config.CreateMap<ContractModels.Contact, ClientModels.Contact>().ReverseMap();
                config.CreateMap<ContractModels.Group, ClientModels.Group>().ReverseMap();
                config.CreateMap<ContractModels.Device, ClientModels.Device>().ReverseMap();
                config.CreateMap<ContractModels.DeviceUser, ClientModels.DeviceUser>().ReverseMap();
                config.CreateMap<ContractModels.FavoriteFolder, ClientModels.FavoriteFolder>().ReverseMap();
                config.CreateMap<ContractModels.UserSecurity, ClientModels.UserSecurity>().ReverseMap();
                config.CreateMap<ContractModels.UserPreferences, ClientModels.UserPreferences>().ReverseMap();
                config.CreateMap<ContractModels.EmailAddress, ClientModels.EmailAddress>().ReverseMap();
                // User is listed with the types it can contain, such as security, preferences and
                // email addresses. A map is needed for each nested type for a User to convert in
                // full.
                config.CreateMap<ContractModels.User, ClientModels.User>().ReverseMap();
                config.CreateMap<ContractModels.Principal, ClientModels.Principal>().ReverseMap();
                config.CreateMap<ContractModels.AccessControl, ClientModels.AccessControl>().ReverseMap();
                config.CreateMap<ContractModels.StorageCenter, ClientModels.StorageCenter>().ReverseMap();
                config.CreateMap<ContractModels.Zone, ClientModels.Zone>().ReverseMap();
                config.CreateMap<ContractModels.Favorite, ClientModels.Favorite>().ReverseMap();
                config.CreateMap<ContractModels.ProductDefaults, ClientModels.ProductDefaults>().ReverseMap();
                config.CreateMap<ContractModels.AccountPreferences, ClientModels.AccountPreferences>().ReverseMap();
                config.CreateMap<ContractModels.AccountMessageCode, ClientModels.AccountMessageCode>().ReverseMap();
                config.CreateMap<ContractModels.PasswordPolicy, ClientModels.PasswordPolicy>().ReverseMap();
                config.CreateMap<ContractModels.SSOAccountProvider, ClientModels.SSOAccountProvider>().ReverseMap();
                config.CreateMap<ContractModels.BrandingLinks, ClientModels.BrandingLinks>().ReverseMap();
                config.CreateMap<ContractModels.MobileSecuritySettings, ClientModels.MobileSecuritySettings>().ReverseMap();
                config.CreateMap<ContractModels.AccessControlDomains, ClientModels.AccessControlDomains>().ReverseMap();
                config.CreateMap<ContractModels.BillingAddOn, ClientModels.BillingAddOn>().ReverseMap();
                config.CreateMap<ContractModels.ServicesCollection, ClientModels.ServicesCollection>().ReverseMap();
                config.CreateMap<ContractModels.Service, ClientModels.Service>().ReverseMap();
                config.CreateMap<ContractModels.ToolInformation, ClientModels.ToolInformation>().ReverseMap();
                config.CreateMap<ContractModels.BillingInfo, ClientModels.BillingInfo>().ReverseMap();
                config.CreateMap<ContractModels.Support, ClientModels.Support>().ReverseMap();
                config.CreateMap<ContractModels.EmailSupport, ClientModels.EmailSupport>().ReverseMap();
                config.CreateMap<ContractModels.PhoneSupport, ClientModels.PhoneSupport>().ReverseMap();
                config.CreateMap<ContractModels.DailyAvailability, ClientModels.DailyAvailability>().ReverseMap();
                config.CreateMap<ContractModels.Bandwidth, ClientModels.Bandwidth>().ReverseMap();
                config.CreateMap<ContractModels.DiskSpace, ClientModels.DiskSpace>().ReverseMap();
                config.CreateMap<ContractModels.UserUsage, ClientModels.UserUsage>().ReverseMap();
                // Account comes after the billing, support, usage and branding types it may
                // contain. The order of CreateMap calls does not matter to AutoMapper, because all
                // maps are resolved when the configuration is built.
                config.CreateMap<ContractModels.Account, ClientModels.Account>().ReverseMap();
                config.CreateMap<ContractModels.ItemDlpInfo, ClientModels.ItemDlpInfo>().ReverseMap();
                // Any contract type without a matching line here makes Map throw a missing-map
                // error at runtime. A new model pair therefore needs its own CreateMap with
                // ReverseMap.
                config.CreateMap<ContractModels.ItemInfo, ClientModels.ItemInfo>().ReverseMap();

                // This group covers the item hierarchy: the lock and signature parts, then Item,
                // File, Folder and the base ODataObject.
                config.CreateMap<ContractModels.FileLock, ClientModels.FileLock>().ReverseMap();
                config.CreateMap<ContractModels.ESignature, ClientModels.ESignature>().ReverseMap();
                config.CreateMap<ContractModels.Item, ClientModels.Item>().ReverseMap();
                config.CreateMap<ContractModels.File, ClientModels.File>().ReverseMap();
                config.CreateMap<ContractModels.Folder, ClientModels.Folder>().ReverseMap();
                // The base ODataObject is mapped on its own. Without Include calls, mapping a File
                // or Folder uses only the map for its own type, not the base map.
                config.CreateMap<ContractModels.ODataObject, ClientModels.ODataObject>().ReverseMap();
            });
        }
    }
}

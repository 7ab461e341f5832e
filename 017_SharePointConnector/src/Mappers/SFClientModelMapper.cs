/*
 * Builds one shared AutoMapper mapper that converts between the API models and the client-library
 * models of the same names, in both directions. A private constructor registers one map pair per
 * model type, then adds any AutoMapper profiles found in this assembly and compiles everything
 * into an IMapper. Callers only ever reach it through the static GetMapper, which creates the
 * single instance on first use and hands back the same mapper afterwards. FavoritesController uses
 * it to turn an incoming Favorite into the client type before calling the client, and to turn the
 * returned client Favorite back into the API type.
 */
using AutoMapper;
using SFApiModelClient = MeldaRix.Api.Client.Models;
using SFApiModel = MeldaRix.Api.Models;

namespace SharePointConnector.Mappers
{
    public class SFClientModelMapper
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so every caller of GetMapper shares this
        /// same compiled mapping set.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Stays null until the first GetMapper call creates the instance.
        /// </summary>
        private static SFClientModelMapper _sFClientModelMapper = null;

        /// <summary>
        /// Private so that GetMapper is the only way an instance, and its mapping configuration,
        /// gets built.
        /// </summary>
        private SFClientModelMapper()
        {
            // All maps have to be registered inside this lambda, because the configuration is
            // fixed once CreateMapper runs.
            var mapperConfiguration = new MapperConfiguration(config =>
            {
                // Each pair maps the API model to the client model, and ReverseMap adds the
                // client-to-API direction so results coming back from the client can be converted
                // too.
                config.CreateMap<SFApiModel.Redirection, SFApiModelClient.Redirection>().ReverseMap();
                config.CreateMap<SFApiModel.ItemProtocolLink, SFApiModelClient.ItemProtocolLink>().ReverseMap();
                config.CreateMap<SFApiModel.PreviewPlatformInfo, SFApiModelClient.PreviewPlatformInfo>().ReverseMap();
                config.CreateMap<SFApiModel.EditingPlatformInfo, SFApiModelClient.EditingPlatformInfo>().ReverseMap();
                config.CreateMap<SFApiModel.Metadata, SFApiModelClient.Metadata>().ReverseMap();
                config.CreateMap<SFApiModel.AccountItemStatusProvider, SFApiModelClient.AccountItemStatusProvider>().ReverseMap();
                config.CreateMap<SFApiModel.ItemStatusProvider, SFApiModelClient.ItemStatusProvider>().ReverseMap();
                config.CreateMap<SFApiModel.ItemStatus, SFApiModelClient.ItemStatus>().ReverseMap();
                config.CreateMap<SFApiModel.SFObjectItemStatus, SFApiModelClient.SFObjectItemStatus>().ReverseMap();
                config.CreateMap<SFApiModel.PlanFeatures, SFApiModelClient.PlanFeatures>().ReverseMap();
                config.CreateMap<SFApiModel.UserInfo, SFApiModelClient.UserInfo>().ReverseMap();
                config.CreateMap<SFApiModel.Contact, SFApiModelClient.Contact>().ReverseMap();
                config.CreateMap<SFApiModel.Group, SFApiModelClient.Group>().ReverseMap();
                config.CreateMap<SFApiModel.Device, SFApiModelClient.Device>().ReverseMap();
                config.CreateMap<SFApiModel.DeviceUser, SFApiModelClient.DeviceUser>().ReverseMap();
                config.CreateMap<SFApiModel.FavoriteFolder, SFApiModelClient.FavoriteFolder>().ReverseMap();
                config.CreateMap<SFApiModel.UserSecurity, SFApiModelClient.UserSecurity>().ReverseMap();
                config.CreateMap<SFApiModel.UserPreferences, SFApiModelClient.UserPreferences>().ReverseMap();
                config.CreateMap<SFApiModel.EmailAddress, SFApiModelClient.EmailAddress>().ReverseMap();
                config.CreateMap<SFApiModel.User, SFApiModelClient.User>().ReverseMap();
                config.CreateMap<SFApiModel.Principal, SFApiModelClient.Principal>().ReverseMap();
                config.CreateMap<SFApiModel.AccessControl, SFApiModelClient.AccessControl>().ReverseMap();
                config.CreateMap<SFApiModel.StorageCenter, SFApiModelClient.StorageCenter>().ReverseMap();
                config.CreateMap<SFApiModel.Zone, SFApiModelClient.Zone>().ReverseMap();
                // This pair is the one FavoritesController relies on in both directions. The Item
                // map registered further down handles the favorite's nested Item, which carries
                // StreamID, FileName and Path.
                config.CreateMap<SFApiModel.Favorite, SFApiModelClient.Favorite>().ReverseMap();
                config.CreateMap<SFApiModel.ProductDefaults, SFApiModelClient.ProductDefaults>().ReverseMap();
                config.CreateMap<SFApiModel.AccountPreferences, SFApiModelClient.AccountPreferences>().ReverseMap();
                config.CreateMap<SFApiModel.AccountMessageCode, SFApiModelClient.AccountMessageCode>().ReverseMap();
                config.CreateMap<SFApiModel.PasswordPolicy, SFApiModelClient.PasswordPolicy>().ReverseMap();
                config.CreateMap<SFApiModel.SSOAccountProvider, SFApiModelClient.SSOAccountProvider>().ReverseMap();
                config.CreateMap<SFApiModel.BrandingLinks, SFApiModelClient.BrandingLinks>().ReverseMap();
                config.CreateMap<SFApiModel.MobileSecuritySettings, SFApiModelClient.MobileSecuritySettings>().ReverseMap();
                config.CreateMap<SFApiModel.AccessControlDomains, SFApiModelClient.AccessControlDomains>().ReverseMap();
                config.CreateMap<SFApiModel.BillingAddOn, SFApiModelClient.BillingAddOn>().ReverseMap();
                config.CreateMap<SFApiModel.ServicesCollection, SFApiModelClient.ServicesCollection>().ReverseMap();
                config.CreateMap<SFApiModel.Service, SFApiModelClient.Service>().ReverseMap();
                config.CreateMap<SFApiModel.ToolInformation, SFApiModelClient.ToolInformation>().ReverseMap();
                config.CreateMap<SFApiModel.BillingInfo, SFApiModelClient.BillingInfo>().ReverseMap();
                config.CreateMap<SFApiModel.Support, SFApiModelClient.Support>().ReverseMap();
                config.CreateMap<SFApiModel.EmailSupport, SFApiModelClient.EmailSupport>().ReverseMap();
                config.CreateMap<SFApiModel.PhoneSupport, SFApiModelClient.PhoneSupport>().ReverseMap();
                config.CreateMap<SFApiModel.DailyAvailability, SFApiModelClient.DailyAvailability>().ReverseMap();
                config.CreateMap<SFApiModel.Bandwidth, SFApiModelClient.Bandwidth>().ReverseMap();
                config.CreateMap<SFApiModel.DiskSpace, SFApiModelClient.DiskSpace>().ReverseMap();
                config.CreateMap<SFApiModel.UserUsage, SFApiModelClient.UserUsage>().ReverseMap();
                config.CreateMap<SFApiModel.Account, SFApiModelClient.Account>().ReverseMap();
                config.CreateMap<SFApiModel.ItemDlpInfo, SFApiModelClient.ItemDlpInfo>().ReverseMap();
                config.CreateMap<SFApiModel.ItemInfo, SFApiModelClient.ItemInfo>().ReverseMap();
                config.CreateMap<SFApiModel.FileLock, SFApiModelClient.FileLock>().ReverseMap();
                config.CreateMap<SFApiModel.ESignature, SFApiModelClient.ESignature>().ReverseMap();
                // Needed whenever an object being mapped holds an Item, as Favorite does. Without
                // this pair, that nested member would have no registered map.
                config.CreateMap<SFApiModel.Item, SFApiModelClient.Item>().ReverseMap();
                config.CreateMap<SFApiModel.File, SFApiModelClient.File>().ReverseMap();
                config.CreateMap<SFApiModel.Folder, SFApiModelClient.Folder>().ReverseMap();
                config.CreateMap<SFApiModel.ODataObject, SFApiModelClient.ODataObject>().ReverseMap();
                // Profiles in the assembly that builds this mapper join it (024 compiles this file with a profile of its own).
                config.AddMaps(typeof(SFClientModelMapper).Assembly);
            });
            // Compiles the configuration once, so later calls to Map reuse it rather than
            // rebuilding the maps.
            _mapper = mapperConfiguration.CreateMapper();
        }
        /// <summary>
        /// Returns the shared mapper and builds it on the first call.
        /// </summary>
        public static IMapper GetMapper()
        {
            // The null-coalescing assignment keeps any existing instance and constructs one only
            // while the field is still null.
            _sFClientModelMapper = _sFClientModelMapper ?? new SFClientModelMapper();
            return _sFClientModelMapper._mapper;
        }
    }
}

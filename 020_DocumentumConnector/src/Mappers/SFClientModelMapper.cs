/*
 * Builds one AutoMapper configuration that pairs each server-side model type with the same-named
 * type in Api.Client.Models, and exposes one shared mapper for converting between them. The
 * private constructor registers every pair with ReverseMap, so each map works in both directions,
 * and then compiles the configuration into an IMapper. GetMapper creates the single instance on
 * its first call and returns that same mapper on every later call, so all callers share the
 * registrations made here.
 */
using AutoMapper;

namespace DocumentumConnector.Mappers
{
    public class SFClientModelMapper
    {
        /// <summary>
        /// Built once in the constructor from the configuration below and never replaced; every
        /// caller of GetMapper receives this same instance.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Null until the first GetMapper call, then holds the only instance the class creates,
        /// since the constructor is private.
        /// </summary>
        private static SFClientModelMapper _sFClientModelMapper;

        /// <summary>
        /// Private, so the only way to get an instance is through GetMapper.
        /// </summary>
        private SFClientModelMapper()
        {
            // Each CreateMap pairs an Api.Models type with the Api.Client.Models type of the same
            // name. By AutoMapper's default convention, members are matched by name, and
            // ReverseMap adds the opposite direction, so the same pair also converts client
            // objects back into server objects.
            var config = new MapperConfiguration(config =>
            {
                // Account Scoped Objects
                config.CreateMap<MeldaRix.Api.Models.Redirection, MeldaRix.Api.Client.Models.Redirection>().ReverseMap();
                // A type used as a member of another mapped type needs its own pair in this list.
                // When AutoMapper meets a nested complex object whose type pair has no registered
                // map, mapping that object fails at run time, so adding a new nested model type
                // means adding a new line here.
                config.CreateMap<MeldaRix.Api.Models.ItemProtocolLink, MeldaRix.Api.Client.Models.ItemProtocolLink>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.PreviewPlatformInfo, MeldaRix.Api.Client.Models.PreviewPlatformInfo>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.EditingPlatformInfo, MeldaRix.Api.Client.Models.EditingPlatformInfo>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Metadata, MeldaRix.Api.Client.Models.Metadata>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.AccountItemStatusProvider, MeldaRix.Api.Client.Models.AccountItemStatusProvider>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.ItemStatusProvider, MeldaRix.Api.Client.Models.ItemStatusProvider>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.ItemStatus, MeldaRix.Api.Client.Models.ItemStatus>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.SFObjectItemStatus, MeldaRix.Api.Client.Models.SFObjectItemStatus>().ReverseMap();

                // My Object Dependant
                config.CreateMap<MeldaRix.Api.Models.PlanFeatures, MeldaRix.Api.Client.Models.PlanFeatures>().ReverseMap();
                // The group headings only sort the list. AutoMapper looks maps up by type pair, so
                // the order of these registrations does not change the result.
                config.CreateMap<MeldaRix.Api.Models.UserInfo, MeldaRix.Api.Client.Models.UserInfo>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Contact, MeldaRix.Api.Client.Models.Contact>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Group, MeldaRix.Api.Client.Models.Group>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Device, MeldaRix.Api.Client.Models.Device>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.DeviceUser, MeldaRix.Api.Client.Models.DeviceUser>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.FavoriteFolder, MeldaRix.Api.Client.Models.FavoriteFolder>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.UserSecurity, MeldaRix.Api.Client.Models.UserSecurity>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.UserPreferences, MeldaRix.Api.Client.Models.UserPreferences>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.EmailAddress, MeldaRix.Api.Client.Models.EmailAddress>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.User, MeldaRix.Api.Client.Models.User>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Principal, MeldaRix.Api.Client.Models.Principal>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.AccessControl, MeldaRix.Api.Client.Models.AccessControl>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.StorageCenter, MeldaRix.Api.Client.Models.StorageCenter>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Zone, MeldaRix.Api.Client.Models.Zone>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Favorite, MeldaRix.Api.Client.Models.Favorite>().ReverseMap();

                // My Object Independant
                config.CreateMap<MeldaRix.Api.Models.ProductDefaults, MeldaRix.Api.Client.Models.ProductDefaults>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.AccountPreferences, MeldaRix.Api.Client.Models.AccountPreferences>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.AccountMessageCode, MeldaRix.Api.Client.Models.AccountMessageCode>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.PasswordPolicy, MeldaRix.Api.Client.Models.PasswordPolicy>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.SSOAccountProvider, MeldaRix.Api.Client.Models.SSOAccountProvider>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.BrandingLinks, MeldaRix.Api.Client.Models.BrandingLinks>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.MobileSecuritySettings, MeldaRix.Api.Client.Models.MobileSecuritySettings>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.AccessControlDomains, MeldaRix.Api.Client.Models.AccessControlDomains>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.BillingAddOn, MeldaRix.Api.Client.Models.BillingAddOn>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.ServicesCollection, MeldaRix.Api.Client.Models.ServicesCollection>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Service, MeldaRix.Api.Client.Models.Service>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.ToolInformation, MeldaRix.Api.Client.Models.ToolInformation>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.BillingInfo, MeldaRix.Api.Client.Models.BillingInfo>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Support, MeldaRix.Api.Client.Models.Support>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.EmailSupport, MeldaRix.Api.Client.Models.EmailSupport>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.PhoneSupport, MeldaRix.Api.Client.Models.PhoneSupport>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.DailyAvailability, MeldaRix.Api.Client.Models.DailyAvailability>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Bandwidth, MeldaRix.Api.Client.Models.Bandwidth>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.DiskSpace, MeldaRix.Api.Client.Models.DiskSpace>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.UserUsage, MeldaRix.Api.Client.Models.UserUsage>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Account, MeldaRix.Api.Client.Models.Account>().ReverseMap();

                // Inherited
                config.CreateMap<MeldaRix.Api.Models.ItemDlpInfo, MeldaRix.Api.Client.Models.ItemDlpInfo>().ReverseMap();
                // Each line here is an independent pair, and nothing links one map to another
                // through Include or IncludeBase, so each map covers exactly the two types named
                // in it.
                config.CreateMap<MeldaRix.Api.Models.ItemInfo, MeldaRix.Api.Client.Models.ItemInfo>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.FileLock, MeldaRix.Api.Client.Models.FileLock>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.ESignature, MeldaRix.Api.Client.Models.ESignature>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Item, MeldaRix.Api.Client.Models.Item>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.File, MeldaRix.Api.Client.Models.File>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.Folder, MeldaRix.Api.Client.Models.Folder>().ReverseMap();
                config.CreateMap<MeldaRix.Api.Models.ODataObject, MeldaRix.Api.Client.Models.ODataObject>().ReverseMap();
            });
            // Produces the IMapper from the finished configuration. The configuration object is a
            // local that is not kept, so no maps can be added after this point.
            _mapper = config.CreateMapper();
        }

        /// <summary>
        /// Returns the shared mapper and creates it on the first call. Callers pass objects to its
        /// Map methods to convert between the paired types in either direction.
        /// </summary>
        public static IMapper GetMapper()
        {
            // The null-coalescing assignment builds the instance only while the static field is
            // still null; later calls reuse it.
            _sFClientModelMapper = _sFClientModelMapper ?? new SFClientModelMapper();

            // Returns the mapper rather than the wrapper object, so callers depend only on the
            // IMapper interface.
            return _sFClientModelMapper._mapper;
        }

    }
}

// Stands in for the maker's API models (MeldaRix.Api.Models): plain model classes with the properties the
// project's files read or set. Generated from one list, so both model namespaces hold the same shapes.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldaRix.Api.Models
{
    public enum CapabilityName
    {
        Unknown,
        Properties,
        Browse,
        Download,
        Upload,
        Move,
        Copy,
        SendAndShare,
        RecycleBin,
        Favorites,
        DownloadRequests,
        WebEdit,
        Sync,
        ZoneAdmin,
        TrustedDevice,
        MaxUploadSizeinBytes,
        MaxDownloadSizeinBytes,
        MaxUploadSizeinBytesREST,
        MaxDownloadSizeinBytesREST,
        DefaultUploadChunkSizeinBytes,
        DefaultDownloadChunkSizeinBytes,
        DefaultUploadChunkSizeinBytesREST,
        DefaultDownloadChunkSizeinBytesREST,
        UsesV2FolderSecurity,
        DirectMessageAllowed,
        UploadBoxAllowed,
        ProductOrigin,
        FullMinimalJsonLightMetadata,
        DontAllowRecurseForBulkOperations,
        StandardSearch,
        AllowCrossSite,
        DeviceConfigAllowed,
        DownloadMultipleItems,
        StandardUploadRaw,
        StandardUploadForms,
        ThreadedUploadRaw,
        DownloadSpecificVersion,
        Rename,
        ItemProtocolLink,
        UploadWithRequestParams,
        Security,
        ViewInApp,
        CopyToMeldaRix,
        FavoritesUrl,
        SearchFiles,
        SearchFolders,
        BulkActions,
        CICO,
        ACLManagement,
        CreateFolder,
        DeletePermanent,
        LockUnlock,
        Preview,
        Preview2,
        Search,
        GetAllCounts,
        WopiEndpoints,
        FavoriteCreatePermanent,
        BulkMetadataOnDirectorySelection,
        ToolLogging,
        MeldaRixSuggestion
    }

    public enum DlpStatus
    {
        Unknown,
        OK,
        Rejected
    }

    public enum FileAction
    {
        View,
        Edit,
        PreviewInBrowser,
        ACCESS_SHARE
    }

    public enum FileVirusStatus
    {
        NotScanned,
        Ok,
        Infected,
        NoVirus
    }

    public enum ItemAction
    {
        Unknown
    }

    public enum LockType
    {
        Unknown,
        CheckOut,
        Lock,
        Hard,
        Shared,
        CheckIn
    }

    public enum ShareAccessRightType
    {
        Download,
        Email,
        FullAccess,
        ViewOnly
    }

    public enum ShareSubType
    {
        Unknown,
        Link,
        Other
    }

    public enum ShareType
    {
        Send,
        Request,
        SendShare
    }

    public enum UploadMethod
    {
        Standard,
        Streamed,
        Threaded
    }

    public enum UserRole
    {
        EmployeeUser,
        AdminPortalUser,
        SalesDemoUser,
        TrialUser,
        Admin,
        GroupAdmin,
        PowerUser,
        StorageCenterAdmin,
        SAMLProvisioningAdmin
    }

    public enum VRootType
    {
        Unknown,
        AuxRoots,
        AccountDevicesRoot,
        FavoriteFoldersRoot,
        PersonalFoldersRoot,
        RecentFilesRoot,
        SharedWithMeRoot,
        SyncsRoot,
        UsersRoot
    }

    public enum ZoneType
    {
        Zone,
        CloudZone,
        StorageAccelerator
    }

    public partial class AccessControl : ODataObject
    {
        public AccessControl()
        {
        }

        public AccessControl(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class AccessControlDomains : ODataObject
    {
        public AccessControlDomains()
        {
        }

        public AccessControlDomains(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Account : ODataObject
    {
        public Account()
        {
        }

        public Account(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public bool? IsCancelled { get; set; }
        public string Subdomain { get; set; }
    }

    public partial class AccountItemStatusProvider : ODataObject
    {
        public AccountItemStatusProvider()
        {
        }

        public AccountItemStatusProvider(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class AccountMessageCode : ODataObject
    {
        public AccountMessageCode()
        {
        }

        public AccountMessageCode(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class AccountPreferences : ODataObject
    {
        public AccountPreferences()
        {
        }

        public AccountPreferences(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public bool? EnableSharingConnectorItems { get; set; }

        public string PrimaryStorageBasePath { get; set; }
    }

    public partial class AccountUser : ODataObject
    {
        public AccountUser()
        {
        }

        public AccountUser(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class AdvancedSearchResults : ODataObject
    {
        public AdvancedSearchResults()
        {
        }

        public AdvancedSearchResults(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public bool? PartialResults { get; set; }
        public IEnumerable<SearchResult> Results { get; set; }
    }

    public partial class AsyncOperation : ODataObject
    {
        public AsyncOperation()
        {
        }

        public AsyncOperation(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Bandwidth : ODataObject
    {
        public Bandwidth()
        {
        }

        public Bandwidth(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class BillingAddOn : ODataObject
    {
        public BillingAddOn()
        {
        }

        public BillingAddOn(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class BillingInfo : ODataObject
    {
        public BillingInfo()
        {
        }

        public BillingInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class BrandingLinks : ODataObject
    {
        public BrandingLinks()
        {
        }

        public BrandingLinks(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Capability : ODataObject
    {
        public Capability()
        {
        }

        public Capability(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public List<string> SupportedDataTypes { get; set; }
        public List<string> ScopedHostsAndProviders { get; set; }
        public CapabilityName? Name { get; set; }
    }

    public partial class ConnectorGroup : ODataObject
    {
        public ConnectorGroup()
        {
        }

        public ConnectorGroup(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ConnectorGroupAccessControl : ODataObject
    {
        public ConnectorGroupAccessControl()
        {
        }

        public ConnectorGroupAccessControl(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ConnectorGroupZone : ODataObject
    {
        public ConnectorGroupZone()
        {
        }

        public ConnectorGroupZone(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Contact : ODataObject
    {
        public Contact()
        {
        }

        public Contact(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class DailyAvailability : ODataObject
    {
        public DailyAvailability()
        {
        }

        public DailyAvailability(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Device : ODataObject
    {
        public Device()
        {
        }

        public Device(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class DeviceLogEntry : ODataObject
    {
        public DeviceLogEntry()
        {
        }

        public DeviceLogEntry(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class DeviceUser : ODataObject
    {
        public DeviceUser()
        {
        }

        public DeviceUser(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class DeviceWipeReport : ODataObject
    {
        public DeviceWipeReport()
        {
        }

        public DeviceWipeReport(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class DiskSpace : ODataObject
    {
        public DiskSpace()
        {
        }

        public DiskSpace(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class DownloadSpecification : ODataObject
    {
        public DownloadSpecification()
        {
        }

        public DownloadSpecification(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public Uri DownloadUrl { get; set; }
        public string PrepareXmlInfo { get; set; }
        public string DownloadPrepStartURL { get; set; }
    }

    public partial class ESignature : ODataObject
    {
        public ESignature()
        {
        }

        public ESignature(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class EditingPlatformInfo : ODataObject
    {
        public EditingPlatformInfo()
        {
        }

        public EditingPlatformInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class EmailAddress : ODataObject
    {
        public EmailAddress()
        {
        }

        public EmailAddress(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class EmailSupport : ODataObject
    {
        public EmailSupport()
        {
        }

        public EmailSupport(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Favorite : ODataObject
    {
        public Favorite()
        {
        }

        public Favorite(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public Item Item { get; set; }
        public string Alias { get; set; }
        public int? DisplayPosition { get; set; }
    }

    public partial class FavoriteFolder : ODataObject
    {
        public FavoriteFolder()
        {
        }

        public FavoriteFolder(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class File : Item
    {
        public File()
        {
        }

        public File(string id, ODataContext context = null) : base(id, context)
        {
            Id = id;
            Context = context;
        }

        public ItemInfo Info { get; set; }
        public User LockedBy { get; set; }
        public FileLock FileLockInfo { get; set; }
        public FileVirusStatus? VirusStatus { get; set; }
        public int? FileSizeInKB { get; set; }
    }

    public partial class FileLock : ODataObject
    {
        public FileLock()
        {
        }

        public FileLock(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string LockId { get; set; }
        public LockType? LockType { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? ExpirationTimeInMinutes { get; set; }
        public Principal Owner { get; set; }
    }

    public partial class Folder : Item
    {
        public Folder()
        {
        }

        public Folder(string id, ODataContext context = null) : base(id, context)
        {
            Id = id;
            Context = context;
        }

        public List<Item> Children { get; set; }
        public ItemInfo Info { get; set; }
    }

    public partial class FreeTrialAccount : ODataObject
    {
        public FreeTrialAccount()
        {
        }

        public FreeTrialAccount(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class GenericConfig : ODataObject
    {
        public GenericConfig()
        {
        }

        public GenericConfig(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Group : ODataObject
    {
        public Group()
        {
        }

        public Group(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Industry : ODataObject
    {
        public Industry()
        {
        }

        public Industry(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Item : ODataObject
    {
        public Item()
        {
        }

        public Item(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string StreamID { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public Principal Owner { get; set; }
        public Item Parent { get; set; }
        public Zone Zone { get; set; }
        public bool? IsHidden { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public Favorite Favorite { get; set; }
        public DateTime? ProgenyEditDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? ExpirationDays { get; set; }
    }

    public partial class ItemDlpInfo : ODataObject
    {
        public ItemDlpInfo()
        {
        }

        public ItemDlpInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public DlpStatus? Status { get; set; }
    }

    public partial class ItemInfo : ODataObject
    {
        public ItemInfo()
        {
        }

        public ItemInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string Name { get; set; }
        public string Url { get; set; }
        public bool? CanAddFolder { get; set; }
        public bool? CanAddNode { get; set; }
        public bool? CanDeleteCurrentItem { get; set; }
        public bool? CanDeleteChildItems { get; set; }
        public bool? CanDownload { get; set; }
        public bool? CanUpload { get; set; }
        public bool? CanView { get; set; }
        public bool? CanSend { get; set; }
    }

    public partial class ItemProtocolLink : ODataObject
    {
        public ItemProtocolLink()
        {
        }

        public ItemProtocolLink(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ItemStatus : ODataObject
    {
        public ItemStatus()
        {
        }

        public ItemStatus(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ItemStatusProvider : ODataObject
    {
        public ItemStatusProvider()
        {
        }

        public ItemStatusProvider(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Link : Item
    {
        public Link()
        {
        }

        public Link(string id, ODataContext context = null) : base(id, context)
        {
            Id = id;
            Context = context;
        }

        public Uri Uri { get; set; }
    }

    public partial class Metadata : ODataObject
    {
        public Metadata()
        {
        }

        public Metadata(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public partial class MobileSecuritySettings : ODataObject
    {
        public MobileSecuritySettings()
        {
        }

        public MobileSecuritySettings(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Note : Item
    {
        public Note()
        {
        }

        public Note(string id, ODataContext context = null) : base(id, context)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ODataServiceDocument : ODataObject
    {
        public ODataServiceDocument()
        {
        }

        public ODataServiceDocument(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class OutlookInformation : ODataObject
    {
        public OutlookInformation()
        {
        }

        public OutlookInformation(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class PasswordPolicy : ODataObject
    {
        public PasswordPolicy()
        {
        }

        public PasswordPolicy(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class PhoneSupport : ODataObject
    {
        public PhoneSupport()
        {
        }

        public PhoneSupport(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class PlanFeatures : ODataObject
    {
        public PlanFeatures()
        {
        }

        public PlanFeatures(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class PreviewPlatformInfo : ODataObject
    {
        public PreviewPlatformInfo()
        {
        }

        public PreviewPlatformInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Principal : ODataObject
    {
        public Principal()
        {
        }

        public Principal(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ProductDefaults : ODataObject
    {
        public ProductDefaults()
        {
        }

        public ProductDefaults(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Query : ODataObject
    {
        public Query()
        {
        }

        public Query(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public List<string> ParentID { get; set; }
        public string SearchQuery { get; set; }
        public IEnumerable<string> ItemTypes { get; set; }
        public bool ItemNameOnly { get; set; }
        public string CreateStartDate { get; set; }
        public string CreateEndDate { get; set; }
    }

    public partial class QueryPaging : ODataObject
    {
        public QueryPaging()
        {
        }

        public QueryPaging(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public int Count { get; set; }
        public int Skip { get; set; }
    }

    public partial class QuerySorting : ODataObject
    {
        public QuerySorting()
        {
        }

        public QuerySorting(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string SortBy { get; set; }
        public bool Ascending { get; set; }
    }

    public partial class Queue : ODataObject
    {
        public Queue()
        {
        }

        public Queue(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string id { get; set; }
    }

    public partial class QueueEntry : ODataObject
    {
        public QueueEntry()
        {
        }

        public QueueEntry(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Redirection : ODataObject
    {
        public Redirection()
        {
        }

        public Redirection(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public Uri Uri { get; set; }
        public bool? Available { get; set; }
        public string Body { get; set; }
        public Uri FormsUri { get; set; }
        public string Method { get; set; }
        public string Root { get; set; }
        public bool? SessionCheck { get; set; }
        public Uri SessionUri { get; set; }
        public Uri TokenUri { get; set; }
        public Zone Zone { get; set; }
    }

    public partial class SFObjectItemStatus : ODataObject
    {
        public SFObjectItemStatus()
        {
        }

        public SFObjectItemStatus(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class SSOAccountProvider : ODataObject
    {
        public SSOAccountProvider()
        {
        }

        public SSOAccountProvider(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class SSOInfo : ODataObject
    {
        public SSOInfo()
        {
        }

        public SSOInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class SSOInfoEntry : ODataObject
    {
        public SSOInfoEntry()
        {
        }

        public SSOInfoEntry(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class SearchQuery : ODataObject
    {
        public SearchQuery()
        {
        }

        public SearchQuery(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public Query Query { get; set; }
        public QuerySorting Sort { get; set; }
        public QueryPaging Paging { get; set; }
    }

    public partial class SearchResult : ODataObject
    {
        public SearchResult()
        {
        }

        public SearchResult(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string FileName { get; set; }
        public string Details { get; set; }
        public string ItemType { get; set; }
        public DateTime? CreationDate { get; set; }
        public string CreatorFirstName { get; set; }
        public string CreatorLastName { get; set; }
        public long Size { get; set; }
        public string StreamID { get; set; }
        public int Rank { get; set; }
        public decimal Score { get; set; }
        public string ItemID { get; set; }
        public string AccountID { get; set; }
    }

    public partial class SearchResults : ODataObject
    {
        public SearchResults()
        {
        }

        public SearchResults(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public bool? PartialResults { get; set; }
        public IEnumerable<SearchResult> Results { get; set; }
    }

    public partial class SentNotification : ODataObject
    {
        public SentNotification()
        {
        }

        public SentNotification(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Service : ODataObject
    {
        public Service()
        {
        }

        public Service(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ServicesCollection : ODataObject
    {
        public ServicesCollection()
        {
        }

        public ServicesCollection(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Session : ODataObject
    {
        public Session()
        {
        }

        public Session(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Share : ODataObject
    {
        public Share()
        {
        }

        public Share(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public List<Item> Items { get; set; }
        public string Title { get; set; }
        public string AliasID { get; set; }
        public User Creator { get; set; }
        public string Signature { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
        public ShareType? ShareType { get; set; }
        public bool? RequireLogin { get; set; }
        public bool? RequireUserInfo { get; set; }
        public int? MaxDownloads { get; set; }
        public bool? UsesStreamIDs { get; set; }
        public Uri Uri { get; set; }
        public IEnumerable<ShareAlias> Recipients { get; set; }
        public Item Parent { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool? IsViewOnly { get; set; }
        public ShareSettings Settings { get; set; }
        public ShareSubType? ShareSubType { get; set; }
        public DateTime? CreationDate { get; set; }
        public bool? HasRemoteChildren { get; set; }
        public bool? HasSentMessage { get; set; }
        public bool? IsArchived { get; set; }
        public bool? IsConsumed { get; set; }
        public bool? IsRead { get; set; }
        public DateTime? LastDateSent { get; set; }
        public int? SendFrequency { get; set; }
        public int? SendInterval { get; set; }
        public string SendMethod { get; set; }
        public string SendTool { get; set; }
        public string SentMessageTitle { get; set; }
        public int? TotalDownloads { get; set; }
        public DateTime? TrackUntilDate { get; set; }
        public User User { get; set; }
        public Zone Zone { get; set; }
        public Redirection Redirection { get; set; }
        public List<ShareItemHistory> ShareItemHistory { get; set; }
    }

    public partial class ShareAccessRight : ODataObject
    {
        public ShareAccessRight()
        {
        }

        public ShareAccessRight(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public ShareAccessRightType? AccessRightType { get; set; }
        public string DisplayText { get; set; }
    }

    public partial class ShareAlias : ODataObject
    {
        public ShareAlias()
        {
        }

        public ShareAlias(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public int? Downloads { get; set; }
        public string Email { get; set; }
        public bool? IsArchived { get; set; }
        public bool? IsConsumed { get; set; }
        public bool? IsRead { get; set; }
        public Uri Uri { get; set; }
        public User User { get; set; }
        public Share Share { get; set; }
    }

    public partial class ShareItemHistory : ODataObject
    {
        public ShareItemHistory()
        {
        }

        public ShareItemHistory(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public ItemAction? ActivityType { get; set; }
        public DateTime? DownloadDate { get; set; }
        public string Recipient { get; set; }
        public string Title { get; set; }
    }

    public partial class ShareRequestParams : ODataObject
    {
        public ShareRequestParams()
        {
        }

        public ShareRequestParams(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class ShareResendParams : ODataObject
    {
        public ShareResendParams()
        {
        }

        public ShareResendParams(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string Body { get; set; }
        public string CcSender { get; set; }
        public bool? NotifyOnUse { get; set; }
        public List<string> Recipients { get; set; }
        public string ShareId { get; set; }
        public string Subject { get; set; }
    }

    public partial class ShareSendParams : ODataObject
    {
        public ShareSendParams()
        {
        }

        public ShareSendParams(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public List<Item> Items { get; set; }
        public List<string> Emails { get; set; }
        public string Subject { get; set; }
        public int ExpirationDays { get; set; }
        public bool? IsViewOnly { get; set; }
        public int? MaxDownloads { get; set; }
        public bool? RequireLogin { get; set; }
        public bool? RequireUserInfo { get; set; }
        public bool NotifyOnDownload { get; set; }
        public bool? UsesStreamIDs { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
        public string Body { get; set; }
        public string CcSender { get; set; }
    }

    public partial class ShareSettings : ODataObject
    {
        public ShareSettings()
        {
        }

        public ShareSettings(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public bool? NotifyOnUse { get; set; }
    }

    public partial class SimpleSearchQuery : ODataObject
    {
        public SimpleSearchQuery()
        {
        }

        public SimpleSearchQuery(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public string ParentID { get; set; }
        public string SearchQuery { get; set; }
        public string ItemType { get; set; }
    }

    public partial class StorageCenter : ODataObject
    {
        public StorageCenter()
        {
        }

        public StorageCenter(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Support : ODataObject
    {
        public Support()
        {
        }

        public Support(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class SymbolicLink : Item
    {
        public SymbolicLink()
        {
        }

        public SymbolicLink(string id, ODataContext context = null) : base(id, context)
        {
            Id = id;
            Context = context;
        }

        public Uri Link { get; set; }
    }

    public partial class ToolInformation : ODataObject
    {
        public ToolInformation()
        {
        }

        public ToolInformation(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class UploadRequestParams : ODataObject
    {
        public UploadRequestParams()
        {
        }

        public UploadRequestParams(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public UploadMethod? Method { get; set; }
        public bool? Raw { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }
        public string Details { get; set; }
        public long? FileLength { get; set; }
        public bool? Overwrite { get; set; }
        public string Tool { get; set; }
        public string BatchID { get; set; }
        public bool? BatchLast { get; set; }
        public int? ExpirationDays { get; set; }
    }

    public partial class UploadSpecification : ODataObject
    {
        public UploadSpecification()
        {
        }

        public UploadSpecification(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public Uri ChunkUri { get; set; }
        public Uri FinishUri { get; set; }
        public Uri PrepareUri { get; set; }
        public UploadMethod? Method { get; set; }
        public bool? IsResume { get; set; }
        public long? ResumeIndex { get; set; }
        public long? ResumeOffset { get; set; }
        public string ResumeFileHash { get; set; }
    }

    public partial class User : Principal
    {
        public User()
        {
        }

        public User(string id, ODataContext context = null) : base(id, context)
        {
            Id = id;
            Context = context;
        }

        public string Email { get; set; }
        public string Username { get; set; }
        public bool? IsDeleted { get; set; }
        public string FullName { get; set; }
    }

    public partial class UserConfirmationSettings : ODataObject
    {
        public UserConfirmationSettings()
        {
        }

        public UserConfirmationSettings(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class UserInfo : ODataObject
    {
        public UserInfo()
        {
        }

        public UserInfo(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class UserPreferences : ODataObject
    {
        public UserPreferences()
        {
        }

        public UserPreferences(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class UserSecurity : ODataObject
    {
        public UserSecurity()
        {
        }

        public UserSecurity(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class UserUsage : ODataObject
    {
        public UserUsage()
        {
        }

        public UserUsage(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class WebhookSubscription : ODataObject
    {
        public WebhookSubscription()
        {
        }

        public WebhookSubscription(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

    }

    public partial class Zone : ODataObject
    {
        public Zone()
        {
        }

        public Zone(string id, ODataContext context = null)
        {
            Id = id;
            Context = context;
        }

        public ZoneType? ZoneType { get; set; }
        public string Secret { get; set; }
        public string Version { get; set; }
    }

}

// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Models): plain model classes with the properties the
// project's files read or set. Generated from one list, so both model namespaces hold the same shapes.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldaRix.Api.Client.Models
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

    public enum ConnectorEventUserType
    {
        NA,
        Admin,
        AdminPortal,
        ConnectorDemo,
        Employee,
        Trial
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
    }

    public partial class AccessControlDomains : ODataObject
    {
    }

    public partial class Account : ODataObject
    {
        public bool? IsCancelled { get; set; }
        public string Subdomain { get; set; }
    }

    public partial class AccountItemStatusProvider : ODataObject
    {
    }

    public partial class AccountMessageCode : ODataObject
    {
    }

    public partial class AccountPreferences : ODataObject
    {
        public bool? EnableSharingConnectorItems { get; set; }
        public string PrimaryStorageBasePath { get; set; }
    }

    public partial class AccountUser : ODataObject
    {
    }

    public partial class AdvancedSearchResults : ODataObject
    {
        public bool? PartialResults { get; set; }
        public IEnumerable<SearchResult> Results { get; set; }
    }

    public partial class AsyncOperation : ODataObject
    {
    }

    public partial class Bandwidth : ODataObject
    {
    }

    public partial class BillingAddOn : ODataObject
    {
    }

    public partial class BillingInfo : ODataObject
    {
    }

    public partial class BrandingLinks : ODataObject
    {
    }

    public partial class Capability : ODataObject
    {
        public List<string> SupportedDataTypes { get; set; }
        public List<string> ScopedHostsAndProviders { get; set; }
        public CapabilityName? Name { get; set; }
    }

    public partial class ConnectorEvent : ODataObject
    {
        public string ComponentName { get; set; }
        public string ProductName { get; set; }
        public string ServerName { get; set; }
        public EventClientInfo ClientInfo { get; set; }
        public IEnumerable<SafeEnum<ConnectorEventUserType>> EventUserTypes { get; set; }
        public string ResourceType { get; set; }
        public string ConnectorType { get; set; }
        public string AccountId { get; set; }
        public string UserId { get; set; }
        public string FileId { get; set; }
        public string ParentId { get; set; }
        public string UrlPath { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string StreamId { get; set; }
        public long? FileSize { get; set; }
        public string Hash { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public string EventUserEmail { get; set; }
        public string OperationName { get; set; }
        public string Description { get; set; }
        public string OldStreamId { get; set; }
        public string LockOwnerId { get; set; }
        public long? BytesDownloaded { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string ZoneId { get; set; }
    }

    public partial class ConnectorFileCopyEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileDeleteEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileDirectShareEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileDownloadEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileLockCreateEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileLockDeleteEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileLockDiscardEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileUpdateEvent : ConnectorEvent
    {
    }

    public partial class ConnectorFileUploadEvent : ConnectorEvent
    {
    }

    public partial class ConnectorGroup : ODataObject
    {
    }

    public partial class ConnectorGroupAccessControl : ODataObject
    {
    }

    public partial class ConnectorGroupZone : ODataObject
    {
    }

    public partial class ConnectorSSO : ODataObject
    {
        public string EncryptionKey { get; set; }
    }

    public partial class ConnectorSSOCredential : ODataObject
    {
        public string EncryptedCredentials { get; set; }
        public DsAuthUser DsAuthUser { get; set; }
    }

    public partial class Contact : ODataObject
    {
    }

    public partial class DailyAvailability : ODataObject
    {
    }

    public partial class Device : ODataObject
    {
    }

    public partial class DeviceLogEntry : ODataObject
    {
    }

    public partial class DeviceUser : ODataObject
    {
    }

    public partial class DeviceWipeReport : ODataObject
    {
    }

    public partial class DiskSpace : ODataObject
    {
    }

    public partial class DownloadSpecification : ODataObject
    {
        public Uri DownloadUrl { get; set; }
        public string PrepareXmlInfo { get; set; }
        public string DownloadPrepStartURL { get; set; }
    }

    public partial class DsAuthUser : ODataObject
    {
        public string UserPrincipalName { get; set; }
    }

    public partial class ESignature : ODataObject
    {
    }

    public partial class EditingPlatformInfo : ODataObject
    {
    }

    public partial class EmailAddress : ODataObject
    {
    }

    public partial class EmailSupport : ODataObject
    {
    }

    public partial class EventClientInfo : ODataObject
    {
        public string ControlPlane { get; set; }
        public string Os { get; set; }
        public string ClientIp { get; set; }
    }

    public partial class Favorite : ODataObject
    {
        public Item Item { get; set; }
        public string Alias { get; set; }
        public int? DisplayPosition { get; set; }
    }

    public partial class FavoriteFolder : ODataObject
    {
    }

    public partial class File : Item
    {
        public ItemInfo Info { get; set; }
        public User LockedBy { get; set; }
        public FileLock FileLockInfo { get; set; }
        public FileVirusStatus? VirusStatus { get; set; }
    }

    public partial class FileLock : ODataObject
    {
        public string LockId { get; set; }
        public SafeEnum<LockType> LockType { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? ExpirationTimeInMinutes { get; set; }
        public Principal Owner { get; set; }
    }

    public partial class Folder : Item
    {
        public List<Item> Children { get; set; }
        public ItemInfo Info { get; set; }
    }

    public partial class FreeTrialAccount : ODataObject
    {
    }

    public partial class GenericConfig : ODataObject
    {
    }

    public partial class Group : ODataObject
    {
    }

    public partial class Industry : ODataObject
    {
    }

    public partial class Item : ODataObject
    {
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
        public DateTime? ClientModifiedDate { get; set; }
        public Favorite Favorite { get; set; }
        public DateTime? ProgenyEditDate { get; set; }
    }

    public partial class ItemDlpInfo : ODataObject
    {
        public DlpStatus? Status { get; set; }
    }

    public partial class ItemInfo : ODataObject
    {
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
    }

    public partial class ItemStatus : ODataObject
    {
    }

    public partial class ItemStatusProvider : ODataObject
    {
    }

    public partial class Link : Item
    {
        public Uri Uri { get; set; }
    }

    public partial class Metadata : ODataObject
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public partial class MobileSecuritySettings : ODataObject
    {
    }

    public partial class Note : Item
    {
    }

    public partial class OutlookInformation : ODataObject
    {
    }

    public partial class PasswordPolicy : ODataObject
    {
    }

    public partial class PhoneSupport : ODataObject
    {
    }

    public partial class PlanFeatures : ODataObject
    {
    }

    public partial class PreviewPlatformInfo : ODataObject
    {
    }

    public partial class Principal : ODataObject
    {
    }

    public partial class ProductDefaults : ODataObject
    {
    }

    public partial class Query : ODataObject
    {
        public List<string> ParentID { get; set; }
        public string SearchQuery { get; set; }
        public IEnumerable<string> ItemTypes { get; set; }
        public bool ItemNameOnly { get; set; }
        public string CreateStartDate { get; set; }
        public string CreateEndDate { get; set; }
    }

    public partial class QueryPaging : ODataObject
    {
        public int Count { get; set; }
        public int Skip { get; set; }
    }

    public partial class QuerySorting : ODataObject
    {
        public string SortBy { get; set; }
        public bool Ascending { get; set; }
    }

    public partial class Queue : ODataObject
    {
        public string id { get; set; }
    }

    public partial class QueueEntry : ODataObject
    {
    }

    public partial class Redirection : ODataObject
    {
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
    }

    public partial class SSOAccountProvider : ODataObject
    {
    }

    public partial class SSOInfo : ODataObject
    {
    }

    public partial class SSOInfoEntry : ODataObject
    {
    }

    public partial class SearchQuery : ODataObject
    {
        public Query Query { get; set; }
        public QuerySorting Sort { get; set; }
        public QueryPaging Paging { get; set; }
    }

    public partial class SearchResult : ODataObject
    {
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
        public bool? PartialResults { get; set; }
        public IEnumerable<SearchResult> Results { get; set; }
    }

    public partial class SentNotification : ODataObject
    {
    }

    public partial class Service : ODataObject
    {
    }

    public partial class ServicesCollection : ODataObject
    {
    }

    public partial class Session : ODataObject
    {
    }

    public partial class Share : ODataObject
    {
        public IEnumerable<Item> Items { get; set; }
        public string Title { get; set; }
        public string AliasID { get; set; }
        public User Creator { get; set; }
        public string Signature { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
        public SafeEnum<ShareType> ShareType { get; set; }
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
        public SafeEnum<ShareSubType> ShareSubType { get; set; }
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
        public SafeEnum<ShareAccessRightType> AccessRightType { get; set; }
        public string DisplayText { get; set; }
    }

    public partial class ShareAlias : ODataObject
    {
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
        public SafeEnum<ItemAction> ActivityType { get; set; }
        public DateTime? DownloadDate { get; set; }
        public string Recipient { get; set; }
        public string Title { get; set; }
    }

    public partial class ShareRequestParams : ODataObject
    {
    }

    public partial class ShareResendParams : ODataObject
    {
        public string Body { get; set; }
        public string CcSender { get; set; }
        public bool? NotifyOnUse { get; set; }
        public List<string> Recipients { get; set; }
        public string ShareId { get; set; }
        public string Subject { get; set; }
    }

    public partial class ShareSendParams : ODataObject
    {
        public List<Item> Items { get; set; }
        public List<string> Emails { get; set; }
        public string Subject { get; set; }
        public int? ExpirationDays { get; set; }
        public bool? IsViewOnly { get; set; }
        public int? MaxDownloads { get; set; }
        public bool? RequireLogin { get; set; }
        public bool? RequireUserInfo { get; set; }
        public bool? NotifyOnDownload { get; set; }
        public bool? UsesStreamIDs { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
        public string Body { get; set; }
        public string CcSender { get; set; }
    }

    public partial class ShareSettings : ODataObject
    {
        public bool? NotifyOnUse { get; set; }
    }

    public partial class SimpleSearchQuery : ODataObject
    {
        public string ParentID { get; set; }
        public string SearchQuery { get; set; }
        public string ItemType { get; set; }
    }

    public partial class StorageCenter : ODataObject
    {
    }

    public partial class Support : ODataObject
    {
    }

    public partial class SymbolicLink : Item
    {
        public Uri Link { get; set; }
    }

    public partial class ToolInformation : ODataObject
    {
    }

    public partial class UploadRequestParams : ODataObject
    {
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
        public string Email { get; set; }
        public string Username { get; set; }
        public bool? IsDeleted { get; set; }
        public string FullName { get; set; }
        public IEnumerable<SafeEnum<UserRole>> Roles { get; set; }
    }

    public partial class UserConfirmationSettings : ODataObject
    {
    }

    public partial class UserInfo : ODataObject
    {
    }

    public partial class UserPreferences : ODataObject
    {
    }

    public partial class UserSecurity : ODataObject
    {
    }

    public partial class UserUsage : ODataObject
    {
    }

    public partial class WebhookSubscription : ODataObject
    {
    }

    public partial class Zone : ODataObject
    {
        public ZoneType? ZoneType { get; set; }
        public string Secret { get; set; }
        public string Version { get; set; }
    }

    public partial class ZoneSecretRotationTelemetryEntry : ODataObject
    {
        public string ZoneId { get; set; }
        public bool IsEncryptionNeeded { get; set; }
        public bool IsMultitenant { get; set; }
        public long TotalNumberOfUnencryptedFiles { get; set; }
        public bool WasEncryptionToggledBack { get; set; }
        public DateTime ZoneSecretRotationToolRunTime { get; set; }
        public long SuccessFileCount { get; set; }
        public long FailureFileCount { get; set; }
        public string LastItemIdInBatch { get; set; }
    }

}

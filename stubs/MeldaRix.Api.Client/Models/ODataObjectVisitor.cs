// Stands in for the maker's API models (MeldaRix.Api.Models): the visitor that walks a model tree.
namespace MeldaRix.Api.Models
{
    /// <summary>One Visit per model type; ODataObject.Accept calls the base one, then the one of each level of the object's type chain (e.g. Item, then Folder).</summary>
    public interface ODataObjectVisitor
    {
        void Visit(AccessControl o, string path);
        void Visit(AccessControlDomains o, string path);
        void Visit(Account o, string path);
        void Visit(AccountPreferences o, string path);
        void Visit(AccountUser o, string path);
        void Visit(AdvancedSearchResults o, string path);
        void Visit(AsyncOperation o, string path);
        void Visit(Capability o, string path);
        void Visit(ConnectorGroup o, string path);
        void Visit(ConnectorGroupAccessControl o, string path);
        void Visit(ConnectorGroupZone o, string path);
        void Visit(Contact o, string path);
        void Visit(Device o, string path);
        void Visit(DeviceLogEntry o, string path);
        void Visit(DeviceUser o, string path);
        void Visit(DeviceWipeReport o, string path);
        void Visit(DownloadSpecification o, string path);
        void Visit(FavoriteFolder o, string path);
        void Visit(File o, string path);
        void Visit(Folder o, string path);
        void Visit(FreeTrialAccount o, string path);
        void Visit(GenericConfig o, string path);
        void Visit(Group o, string path);
        void Visit(Industry o, string path);
        void Visit(Item o, string path);
        void Visit(ItemInfo o, string path);
        void Visit(ItemProtocolLink o, string path);
        void Visit(Link o, string path);
        void Visit(Metadata o, string path);
        void Visit(MobileSecuritySettings o, string path);
        void Visit(Note o, string path);
        void Visit(ODataObject o, string path);
        void Visit(OutlookInformation o, string path);
        void Visit(PlanFeatures o, string path);
        void Visit(Principal o, string path);
        void Visit(ProductDefaults o, string path);
        void Visit(Query o, string path);
        void Visit(QueryPaging o, string path);
        void Visit(QuerySorting o, string path);
        void Visit(Queue o, string path);
        void Visit(QueueEntry o, string path);
        void Visit(SSOAccountProvider o, string path);
        void Visit(SSOInfo o, string path);
        void Visit(SSOInfoEntry o, string path);
        void Visit(SearchResult o, string path);
        void Visit(SearchResults o, string path);
        void Visit(SentNotification o, string path);
        void Visit(Session o, string path);
        void Visit(Share o, string path);
        void Visit(ShareAlias o, string path);
        void Visit(StorageCenter o, string path);
        void Visit(SymbolicLink o, string path);
        void Visit(UploadRequestParams o, string path);
        void Visit(UploadSpecification o, string path);
        void Visit(User o, string path);
        void Visit(UserConfirmationSettings o, string path);
        void Visit(UserInfo o, string path);
        void Visit(UserPreferences o, string path);
        void Visit(UserSecurity o, string path);
        void Visit(WebhookSubscription o, string path);
        void Visit(Zone o, string path);
    }
}

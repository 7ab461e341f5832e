/*
 * Small enums for a page's read or edit mode, the stage its form is in, and primary versus
 * secondary roles.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Enums
{
    public enum StorageCenterEditMode
    {
        Read,
        Edit
    }

    public enum StorageCenterState
    {
        Creation,
        Update,
        SubmitCreate,
        SubmitEdit,
        ConfigurationLoadFailed
    }

    public enum StorageCenterType
    {
        Primary,
        Secondary
    }

    public enum ZoneType
    {
        Primary,
        Secondary
    }
}

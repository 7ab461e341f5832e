/*
 * Four small enums: storage center states from creation through submission and load failure,
 * primary or secondary roles for controllers and zones, and read or edit mode.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Enums
{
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

    public enum StorageCenterEditMode
    {
        Read,
        Edit
    }
}

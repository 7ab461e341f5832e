/*
 * A CSS class name plus the disabled and checked HTML attribute names, for view markup.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    public class ViewConstants
    {
        public const string ReadOnlyClass = "text-bg-light";
        public const string DisableAttribute = "disabled";
        public const string CheckedAttribute = "checked";
    }
}

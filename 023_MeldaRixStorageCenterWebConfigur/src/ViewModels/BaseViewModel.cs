/*
 * Holds the three header strings every page view model shares; SetBasicViewModelProperties fills
 * them by handing this instance to ViewUtils.
 */
using MeldaRix.StorageCenter.Web.Configuration.Utils;

namespace MeldaRix.StorageCenter.Web.Configuration.ViewModels
{
    /// <summary>
    /// The page header texts every view model carries.
    /// </summary>
    public class BaseViewModel
    {
        public string HeaderTitle { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public void SetBasicViewModelProperties(string headerTitle, string title, string description)
        {
            ViewUtils.SetBasicViewModelProperties(this, headerTitle, title, description);
        }
    }
}

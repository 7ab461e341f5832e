using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using MeldaRix.StorageCenter.Web.Configuration.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Models;

namespace MeldaRix.StorageCenter.Web.Configuration.ViewModels
{
    /// <summary>
    /// The Admin page: the zone configuration being created or edited, the step the form is in,
    /// and the choices offered by its drop-downs.
    /// </summary>
    public class MeldaRixDataViewModel : BaseViewModel
    {
        public StorageCenterState State { get; set; }

        public StorageCenterType StorageCenterType { get; set; }

        public StorageCenterConfig Config { get; set; } = new StorageCenterConfig();

        public List<SelectListItem> StorageProviderTypeList { get; set; } = new List<SelectListItem>();

        public List<SelectListItem> ZoneList { get; set; } = new List<SelectListItem>();

        public List<SelectListItem> AzureContainerList { get; set; } = new List<SelectListItem>();

        public List<SelectListItem> AmazonBucketList { get; set; } = new List<SelectListItem>();
    }
}

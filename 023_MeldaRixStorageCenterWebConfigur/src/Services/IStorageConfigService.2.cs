/*
 * The storage configuration page's operations over one data view model: building it, also from a
 * failed state, and filling its zone list, provider list and titles. It also validates DLP,
 * antivirus, Amazon, Azure and storage center input, and saves the result. Members that take a
 * ModelStateDictionary receive the caller's model state along with the view model. GetViewModel,
 * GetFailedConfigViewModel and SaveStorageCenter are asynchronous.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;
using System.Threading.Tasks;
using static MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services.ConfigurationService;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    public interface IStorageConfigService
    {
        public Task<MeldaRixDataViewModel> GetViewModel();

        public Task<MeldaRixDataViewModel> GetFailedConfigViewModel(ModelStateDictionary modelState);

        public void SetAvailableZoneList(MeldaRixDataViewModel model);

        public void SetStorageProviderTypeList(MeldaRixDataViewModel model);

        public MeldaRixDataViewModel GetBasicViewModel(MeldaRixDataViewModel model);

        public Task SaveStorageCenter(MeldaRixDataViewModel model, ModelStateDictionary modelState);
        public void ValidateDLPRequest(MeldaRixDataViewModel model);
        public void ValidateAntivirusRequest(MeldaRixDataViewModel model);
        public void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);
        public void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);
        public void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);

        public void SetViewModelTitles(MeldaRixDataViewModel model);

    }
}

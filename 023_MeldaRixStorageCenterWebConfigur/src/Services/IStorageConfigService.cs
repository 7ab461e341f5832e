/*
 * Contract for building, validating and saving the storage center configuration view model, with
 * asynchronous view model loading and saving.
 */
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    public interface IStorageConfigService
    {
        Task<MeldaRixDataViewModel> GetViewModel();

        /// <summary>
        /// Takes the MVC ModelStateDictionary, which holds the request's validation errors, when
        /// building the view model for a failed configuration.
        /// </summary>
        Task<MeldaRixDataViewModel> GetFailedConfigViewModel(ModelStateDictionary modelState);

        void SetAvailableZoneList(MeldaRixDataViewModel model);

        void SetStorageProviderTypeList(MeldaRixDataViewModel model);

        MeldaRixDataViewModel GetBasicViewModel(MeldaRixDataViewModel model);

        /// <summary>
        /// Saving receives the same model state, so validation results from the validate methods
        /// can travel with it.
        /// </summary>
        Task SaveStorageCenter(MeldaRixDataViewModel model, ModelStateDictionary modelState);

        void ValidateDLPRequest(MeldaRixDataViewModel model);

        void ValidateAntivirusRequest(MeldaRixDataViewModel model);

        void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);

        void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);

        void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState);

        void SetViewModelTitles(MeldaRixDataViewModel model);
    }
}

/*
 * Adds empty-field errors to the ModelStateDictionary for a primary's storage settings. Each
 * provider check returns at once unless SelectedStorageProviderType matches its provider, so only
 * the chosen provider's fields are checked. Each service check runs only when its service object
 * exists and IsEnabled is true. All of them report through SetEmptyFieldError, passing a key, the
 * value and the dictionary.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc.ModelBinding;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils
{
    /// <summary>
    /// The per-service checks of a primary that stores MeldaRix data: each one applies only when its
    /// storage provider is selected or its service is switched on, and reports empty fields.
    /// </summary>
    public partial class ValidateSZCUtils
    {
        private void ValidateSZCLocalNetwork(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            // Config, ZoneConfig and StorageRepositoryConfig must all be non-null, since they are
            // dereferenced before the provider check.
            var repository = viewModel.Config.ZoneConfig.StorageRepositoryConfig;
            if (viewModel.Config.ZoneConfig.SelectedStorageProviderType != StorageProviderType.LocalStorage)
                return;

            // nameof gives only the last name, "Location", so the error is keyed by the bare
            // property name, not by a path through Config.
            SetEmptyFieldError(nameof(repository.Location), repository.Location, modelState);
        }

        private void ValidateSZCAmazon(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var amazonConfig = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig;
            if (viewModel.Config.ZoneConfig.SelectedStorageProviderType != StorageProviderType.AmazonS3)
                return;

            // The calls do not depend on each other, so every empty Amazon field is reported in
            // one pass, not only the first.
            SetEmptyFieldError(nameof(amazonConfig.S3AccessKey), amazonConfig.S3AccessKey, modelState);
            SetEmptyFieldError(nameof(amazonConfig.S3SecretAccessKey), amazonConfig.S3SecretAccessKey, modelState);
            SetEmptyFieldError(nameof(amazonConfig.BucketName), amazonConfig.BucketName, modelState);
        }

        /// <summary>
        /// Windows Azure storage.
        /// </summary>
        private void ValidateSZCAWS(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var azureConfig = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig;
            if (viewModel.Config.ZoneConfig.SelectedStorageProviderType != StorageProviderType.WindowsAzure)
                return;

            SetEmptyFieldError(nameof(azureConfig.AccountName), azureConfig.AccountName, modelState);
            SetEmptyFieldError(nameof(azureConfig.AccessKey), azureConfig.AccessKey, modelState);
            SetEmptyFieldError(nameof(azureConfig.ContainerName), azureConfig.ContainerName, modelState);
        }

        private void ValidateDLP(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var dlpService = viewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService;
            // The null-conditional treats a missing service object as disabled, so no URL is
            // demanded for it.
            if (dlpService?.IsEnabled == true)
                SetEmptyFieldError("DLPService.URL", dlpService.URL, modelState);
        }

        private void ValidateAntivirus(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var antivirusService = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService;
            if (antivirusService?.IsEnabled == true)
                SetEmptyFieldError("AntivirusService.URL", antivirusService.URL, modelState);
        }

        private void ValidateOfficeOnline(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var previewService = viewModel.Config.ZoneConfig.StorageRepositoryConfig.OfficeOnlinePreviewService;
            if (previewService?.IsEnabled == true)
                SetEmptyFieldError("OfficeOnlinePreviewService.URL", previewService.URL, modelState);
        }
    }
}

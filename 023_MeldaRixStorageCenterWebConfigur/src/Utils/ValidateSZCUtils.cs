/*
 * Validates a storage center configuration view model by writing failures into an ASP.NET Core
 * ModelStateDictionary. It also runs connectivity checks for ICAP DLP and antivirus URLs and for
 * Amazon S3 and Azure credentials through the injected IAdminService. ValidateStorageCenter acts
 * only on submit states and picks zone checks by StorageCenterType. Primary centers get the
 * create-zone required fields and storage-zone checks, and Secondary centers get the join-zone
 * fields. The request methods change the view model in place, storing ICAP outcomes on the service
 * objects and refilling the bucket or container dropdown lists, so callers re-render the same
 * model afterwards.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils
{
    public partial class ValidateSZCUtils
    {
        private readonly IAdminService _adminService;

        public ValidateSZCUtils(IAdminService adminService)
        {
            _adminService = adminService;
        }

        public void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            // Any state other than SubmitEdit or SubmitCreate leaves the model state untouched, so
            // loading or moving around the form raises no errors.
            if (viewModel.State != StorageCenterState.SubmitEdit && viewModel.State != StorageCenterState.SubmitCreate)
                return;
            
            // Both the creation and update checks run for either submit state; each inner check
            // then chooses its own branch by StorageCenterType.
            ValidateCreation(viewModel, modelState);
            ValidateUpdate(viewModel, modelState);
        }

        public void ValidateDLPRequest(MeldaRixDataViewModel model)
        {
            // When no DLP service is configured, a new ServiceIntegration is checked with its URL
            // as constructed. It is written back at the end, so the status is kept on the model
            // even in that case.
            var dlpService = model.Config.ZoneConfig.StorageRepositoryConfig.DLPService ?? new ServiceIntegration();
            var requestStatus = _adminService.ValidateIcapDlpUrl(dlpService.URL);
            // Any earlier status is replaced, and the outcome is stored on the model rather than
            // in ModelState, so a failed check does not by itself add a validation error.
            dlpService.RequestStatus = new ICAPRequestStatus()
            {
                ServiceName = "DLPService",
                IsSuccess = requestStatus.IsSuccess,
                Message = requestStatus.Message
            };

            model.Config.ZoneConfig.StorageRepositoryConfig.DLPService = dlpService;
        }

        public void ValidateAntivirusRequest(MeldaRixDataViewModel model)
        {
            // This follows the same pattern as the DLP check, but it calls the antivirus URL
            // validator and writes the result back to AntivirusService.
            var antiVirusService = model.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService ?? new ServiceIntegration();
            var requestStatus = _adminService.ValidateIcapAVUrl(antiVirusService.URL);
            antiVirusService.RequestStatus = new ICAPRequestStatus()
            {
                ServiceName = "DLPService",
                IsSuccess = requestStatus.IsSuccess,
                Message = requestStatus.Message
            };
            model.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService = antiVirusService;
        }

        public void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var amazonConfig = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig;
            var key = amazonConfig.S3AccessKey;
            var secret = amazonConfig.S3SecretAccessKey;
            // Clearing first means a failed lookup leaves an empty dropdown instead of buckets
            // listed from an earlier key pair.
            viewModel.AmazonBucketList.Clear();
            var result = _adminService.GetS3BucketList(key, secret);

            if (result.IsSuccess)
                foreach (var bucket in result.BucketNames)
                    viewModel.AmazonBucketList.Add(new SelectListItem(bucket, bucket));

            // The empty key makes this a model-level error, shown in a validation summary rather
            // than next to a field.
            if (!result.IsSuccess)
                modelState.AddModelError(string.Empty, result.Message);
        }

        public void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            var azureConfig = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig;
            var key = azureConfig.AccessKey;
            var name = azureConfig.AccountName;
            // Clearing first means a failed lookup leaves an empty dropdown instead of containers
            // listed from an earlier account.
            viewModel.AzureContainerList.Clear();
            var result = _adminService.GetAzureContainerList(name, key);

            if (result.IsSuccess)
                foreach (var container in result.ContainerNames)
                    viewModel.AzureContainerList.Add(new SelectListItem(container, container));

            if (!result.IsSuccess)
                modelState.AddModelError(string.Empty, result.Message);
        }

        private void ValidateUpdate(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            ValidateJoinZone(viewModel, modelState);
        }

        private void ValidateCreation(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            ValidateCreateZone(viewModel, modelState);
            ValidateJoinZone(viewModel, modelState);
            ValidateOneOfTheServicesEnabled(viewModel, modelState);
        }

        private void ValidateOneOfTheServicesEnabled(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            // The check passes if any one of the three flags is exactly true, and a null flag
            // counts as off. For example, storage zones null, CIFS false and IsSPConnectorEnabled
            // true still passes.
            if (viewModel?.Config?.ZoneConfig?.EnableStorageZonesForMeldaRixData != true && viewModel?.Config?.ZoneConfig.IsCIFSConnectorEnabled != true && viewModel?.Config?.ZoneConfig?.IsSPConnectorEnabled != true)
            {
                modelState.AddModelError(string.Empty, "A Zone must have atleast one service enabled");
            }
        }

        private void ValidateJoinZone(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            // Only Secondary centers are checked here; they need a HostName and a
            // PrimaryZoneController.
            if (viewModel?.StorageCenterType != StorageCenterType.Secondary)
                return;

            // nameof yields only the last member name, for example "HostName", so the error key is
            // the bare property name rather than the full Config.ZoneConfig path.
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.HostName), viewModel?.Config.ZoneConfig.HostName, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.PrimaryZoneController), viewModel?.Config.ZoneConfig.PrimaryZoneController, modelState);
        }

        private void SetEmptyFieldError(string fieldName, string value, ModelStateDictionary modelState)
        {
            // Null and empty values both fail, but whitespace-only text passes, because
            // IsNullOrEmpty does not trim.
            if (string.IsNullOrEmpty(value))
                modelState.AddModelError(fieldName, fieldName + " cannot be empty");
        }

        private void ValidateCreateZone(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            // Primary centers require a zone name, host name, primary controller and external
            // address, and then go through the storage-zone checks.
            if (viewModel?.StorageCenterType != StorageCenterType.Primary)
                return;

            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.ZoneName), viewModel?.Config.ZoneConfig.ZoneName, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.HostName), viewModel?.Config.ZoneConfig.HostName, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.PrimaryZoneController), viewModel?.Config.ZoneConfig.PrimaryZoneController, modelState);
            SetEmptyFieldError(nameof(viewModel.Config.ZoneConfig.ExternalAddress), viewModel?.Config.ZoneConfig.ExternalAddress, modelState);
            ValidateStorageZoneForMeldaRixData(viewModel, modelState);
        }

        private void ValidateStorageZoneForMeldaRixData(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            // These checks run only when the flag is exactly true; a null or false flag skips all
            // six calls.
            if (viewModel?.Config.ZoneConfig.EnableStorageZonesForMeldaRixData == true)
            {
                ValidateSZCLocalNetwork(viewModel, modelState);
                ValidateSZCAmazon(viewModel, modelState);
                ValidateSZCAWS(viewModel, modelState);
                ValidateDLP(viewModel, modelState);
                ValidateAntivirus(viewModel, modelState);
                ValidateOfficeOnline(viewModel, modelState);
            }
        }
    }
}

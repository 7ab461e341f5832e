/*
 * Checks a storage center configuration view model when it is submitted and records problems in
 * the MVC model state. It also calls the admin service to test ICAP service URLs and to list S3
 * buckets or Azure containers, and writes those results back onto the view model so the form can
 * show them again. ValidateStorageCenter is the entry point for submit checks. It runs both the
 * creation and the update checks, and each one decides from StorageCenterType whether it applies.
 * Empty-field errors are keyed by field name, while other messages use an empty key so they apply
 * to the whole model.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils;

public partial class ValidateSZCUtils
{
    /// <summary>
    /// Admin service used by the request methods to reach ICAP endpoints and cloud storage
    /// accounts.
    /// </summary>
    private readonly IAdminService _adminService;

    public ValidateSZCUtils(IAdminService adminService)
    {
        _adminService = adminService;
    }

    /// <summary>
    /// Any state other than SubmitEdit or SubmitCreate returns without adding errors. Both checks
    /// then run on every submit, so a New center gets its zone fields checked and a Secondary
    /// center gets its join fields checked.
    /// </summary>
    public void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        if(viewModel.State != StorageCenterState.SubmitEdit && viewModel.State != StorageCenterState.SubmitCreate)
            return;
        ValidateCreation(viewModel, modelState);
        ValidateUpdate(viewModel, modelState);
    }

    public void ValidateDLPRequest(MeldaRixDataViewModel model)
    {
        // When no DLP entry exists yet, a new ServiceIntegration is created so the check still
        // runs and its status has an object to live on.
        var icapServiceData = model
                .Config
                .ZoneConfig
                .StorageRepositoryConfig
                .DLPService ??
            new Models.ServiceIntegration();

        var result = _adminService.ValidateIcapDlpUrl(icapServiceData.URL);

        // The outcome is stored on the service entry rather than in model state, so a failed check
        // adds no model error here.
        icapServiceData.RequestStatus = new ICAPRequestStatus
        {
            ServiceName = "DLPService",
            IsSuccess = result.IsSuccess,
            Message = result.Message
        };

        // Writing the entry back is what attaches a newly created ServiceIntegration; when an
        // entry already existed, this assigns the same object.
        model.Config.ZoneConfig.StorageRepositoryConfig.DLPService = icapServiceData;
    }

    public void ValidateAntivirusRequest(MeldaRixDataViewModel model)
    {
        // Follows the same pattern as the DLP request, but reads and writes back the
        // AntivirusService entry.
        var icapServiceData = model
                .Config
                .ZoneConfig
                .StorageRepositoryConfig
                .AntivirusService ??
            new Models.ServiceIntegration();

        var result = _adminService.ValidateIcapDlpUrl(icapServiceData.URL);

        icapServiceData.RequestStatus = new ICAPRequestStatus
        {
            ServiceName = "DLPService",
            IsSuccess = result.IsSuccess,
            Message = result.Message
        };

        model.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService = icapServiceData;
    }


    public void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        var accessKey = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig.S3AccessKey;
        var accessSecret = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AmazonConfig.S3SecretAccessKey;
        // The list is cleared before the call, so a failed call leaves it empty instead of keeping
        // buckets from an earlier attempt. On success, each bucket name becomes both the text and
        // the value of a select item.
        viewModel.AmazonBucketList.Clear();
        var result = _adminService.GetS3BucketList(accessKey, accessSecret);
        if (result.IsSuccess)
            foreach (var item in result.BucketNames)
                viewModel.AmazonBucketList.Add(new SelectListItem(item, item));

        // The failure message goes under an empty key, so it is reported for the model as a whole
        // rather than for one field.
        if (!result.IsSuccess)
            modelState.AddModelError(string.Empty, result.Message);
    }

    public void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        var accessKey = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig.AccessKey;
        var accountName = viewModel.Config.ZoneConfig.StorageRepositoryConfig.AzureConfig.AccountName;
        // Follows the same clear, fetch and fill steps as the Amazon request. Note that the
        // account name is passed before the access key.
        viewModel.AzureContainerList.Clear();
        var result = _adminService.GetAzureContainerList(accountName, accessKey);
        if (result.IsSuccess)
            foreach (var item in result.ContainerNames)
                viewModel.AzureContainerList.Add(new SelectListItem(item, item));

        if (!result.IsSuccess)
            modelState.AddModelError(string.Empty, result.Message);
    }

    /// <summary>
    /// On update, only the join fields of a Secondary center are required.
    /// </summary>
    private void ValidateUpdate(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        ValidateJoinZone(viewModel, modelState);
    }

    /// <summary>
    /// Creation checks the new-zone fields first, then the join fields, then that at least one
    /// service is on.
    /// </summary>
    private void ValidateCreation(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        ValidateCreateZone(viewModel, modelState);
        ValidateJoinZone(viewModel, modelState);
        ValidateOneOfTheServicesEnabled(viewModel, modelState);
    }

    private void ValidateOneOfTheServicesEnabled(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        // The error is added only when none of the three flags is true; a null flag counts as not
        // enabled.
        if (viewModel?.Config?.ZoneConfig?.EnableStorageZonesForMeldaRixData != true &&
            viewModel?.Config?.ZoneConfig.IsCIFSConnectorEnabled != true &&
            viewModel?.Config?.ZoneConfig?.IsSPConnectorEnabled != true)
            modelState.AddModelError(string.Empty, "A Zone must have atleast one service enabled");
    }

    private void ValidateJoinZone(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        // A null view model also returns here, because its type compares unequal to Secondary.
        if (viewModel?.StorageCenterType != StorageCenterType.Secondary)
            return;
        SetEmptyFieldError("HostName", viewModel?.Config.ZoneConfig.HostName, modelState);
        SetEmptyFieldError("PrimaryZoneController", viewModel?.Config.ZoneConfig.PrimaryZoneController, modelState);
    }

    /// <summary>
    /// Both null and "" fail this check, but whitespace passes. For example, ("HostName", "") adds
    /// "HostName cannot be empty" under the key "HostName".
    /// </summary>
    private void SetEmptyFieldError(string fieldName, string value, ModelStateDictionary modelState)
    {
        if (string.IsNullOrEmpty(value))
            modelState.AddModelError(fieldName, fieldName + " cannot be empty");
    }

    private void ValidateCreateZone(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        // Only a New storage center must supply the full set of zone fields.
        if (viewModel == null || viewModel.StorageCenterType != StorageCenterType.New)
            return;

        SetEmptyFieldError("ZoneName", viewModel?.Config.ZoneConfig.ZoneName, modelState);
        SetEmptyFieldError("HostName", viewModel?.Config.ZoneConfig.HostName, modelState);
        SetEmptyFieldError("PrimaryZoneController", viewModel?.Config.ZoneConfig.PrimaryZoneController, modelState);
        SetEmptyFieldError("ExternalAddress", viewModel?.Config.ZoneConfig.ExternalAddress, modelState);
        ValidateStorageZoneForMeldaRixData(viewModel, modelState);
    }

    /// <summary>
    /// The per-backend checks run only when storage zones are enabled; a null flag is treated as
    /// disabled.
    /// </summary>
    private void ValidateStorageZoneForMeldaRixData(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
    {
        if (viewModel?.Config.ZoneConfig.EnableStorageZonesForMeldaRixData != true)
            return;
        ValidateSZCLocalNetwork(viewModel, modelState);
        ValidateSZCAmazon(viewModel, modelState);
        ValidateSZCAWS(viewModel, modelState);
        ValidateDLP(viewModel, modelState);
        ValidateAntivirus(viewModel, modelState);
        ValidateOfficeOnline(viewModel, modelState);
    }
}

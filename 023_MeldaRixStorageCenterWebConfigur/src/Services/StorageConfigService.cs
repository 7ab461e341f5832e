/*
 * Fills the Admin page's view model from saved options, the config service and registry readers,
 * and turns a submitted form into a SaveConfigContext for IAdminService.Save. GetViewModel takes
 * one of two paths: with no StorageCenterId it returns a creation form, and otherwise it loads the
 * live configuration and copies it field by field. SaveStorageCenter validates first and returns
 * early on errors; it reports save failures only as model-state errors and never throws them. The
 * Validate methods forward to a ValidateSZCUtils built over the same admin service.
 */
#nullable disable
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    /// <summary>
    /// The Admin page's logic: reads the zone configuration into the view model, checks the form
    /// and hands a save to IAdminService. A configuration that cannot be read throws the messages
    /// AdminModel acts on ("UpdatePassphrase", or the failed-configuration text).
    /// </summary>
    public class StorageConfigService : IStorageConfigService
    {
        /// <summary>
        /// Both the exception thrown from GetViewModel and the model error added by
        /// GetFailedConfigViewModel use this text, so the two report the same message.
        /// </summary>
        private const string ConfigurationLoadFailedMessage = "Failed to get StorageZones Controller configuration from Configuration Service website";

        private readonly IAdminService _adminService;
        private readonly IConfigurationService _configurationService;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IAccountsService _accountsService;
        private readonly ProductOptionsReaderContainer _productOptions;
        private readonly ValidateSZCUtils _validateSZCUtils;
        private readonly ILogger<StorageConfigService> _logger;

        public StorageConfigService(
            IAdminService adminService,
            IConfigurationService configurationService,
            IOnPremiseWrapper onPremiseWrapper,
            IAccountsService accountsService,
            ProductOptionsReaderContainer productOptions,
            ILogger<StorageConfigService> logger)
        {
            _adminService = adminService;
            _configurationService = configurationService;
            _onPremiseWrapper = onPremiseWrapper;
            _accountsService = accountsService;
            _productOptions = productOptions;
            // Created here rather than injected, over the same admin service instance that this
            // class uses for saving.
            _validateSZCUtils = new ValidateSZCUtils(adminService);
            _logger = logger;
        }

        /// <summary>
        /// Builds the model synchronously and wraps it in a completed task; it throws when the live
        /// configuration cannot be read.
        /// </summary>
        public Task<MeldaRixDataViewModel> GetViewModel()
        {
            var model = GetBasicViewModel(new MeldaRixDataViewModel());
            var options = _productOptions.StorageCenter;
            var config = model.Config;
            var zoneConfig = config.ZoneConfig;

            // These capability flags are set before the branch below, so the creation form gets
            // them too; the DLP and MeldaRix-storage flags are always on.
            config.IsMultitenant = options.IsMultiTenant;
            config.CanStoreItemsInMeldaRix = true;
            config.CanUseDLP = true;
            config.CanUseStorageZoneConnector = _accountsService.IsStorageZoneConnectorEnabled();
            zoneConfig.HostName = Dns.GetHostName();

            // An empty StorageCenterId marks an unconfigured controller; on this path the config
            // service is never contacted.
            if (string.IsNullOrEmpty(options.StorageCenterId))
            {
                // Not configured yet: the form creates a new zone or joins one.
                model.State = StorageCenterState.Creation;
                model.StorageCenterType = StorageCenterType.Primary;
                // The form's primary controller defaults to this controller's own config service
                // URL, which matches the Primary type preset above.
                zoneConfig.PrimaryZoneController = options.ConfigServiceUrl;
                SetStorageProviderTypeList(model);
                return Task.FromResult(model);
            }

            // A 403 from the config service (passphrase changed on the primary) throws "UpdatePassphrase".
            var scConfig = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost, true, null, false);
            // A null result ends the load with ConfigurationLoadFailedMessage.
            if (scConfig == null)
            {
                throw new Exception(ConfigurationLoadFailedMessage);
            }

            model.State = StorageCenterState.Update;
            // Whether this is primary or secondary comes from asking the config service, not from
            // the saved options.
            model.StorageCenterType = ConfigServiceHelpers.IsPrimaryConfigServer() ? StorageCenterType.Primary : StorageCenterType.Secondary;
            config.StorageCenterID = options.StorageCenterId;

            zoneConfig.ZoneID = options.ZoneId;
            // The zone name, not the id, goes into SelectedZone, matching the zone list, whose
            // items use names as their values.
            zoneConfig.ZoneName = _onPremiseWrapper.GetZoneName(options.ZoneId);
            zoneConfig.SelectedZone = zoneConfig.ZoneName;
            zoneConfig.PrimaryZoneController = options.PrimaryConfigServiceUrl;
            zoneConfig.ExternalAddress = _onPremiseWrapper.GetExternalAddress();
            // The connector configuration may be absent; the null-conditional reads then leave
            // both path lists null.
            var connectors = _configurationService.GetConnectorsConfigValuesFromRegistry();
            zoneConfig.AllowedPaths = connectors?.WhiteList;
            zoneConfig.DeniedPaths = connectors?.BlackList;
            // These flags are strings in the configuration; IsTrue turns them into booleans and
            // treats null, or anything other than "true" in any case, as false.
            zoneConfig.EnableStorageZonesForMeldaRixData = IsTrue(scConfig.StorageCenterEnabled);
            zoneConfig.IsCIFSConnectorEnabled = IsTrue(scConfig.CIFSEnabled);
            zoneConfig.IsSPConnectorEnabled = IsTrue(scConfig.SPEnabled);
            // The provider type comes from the saved options, not from the config service result.
            zoneConfig.SelectedStorageProviderType = options.StorageProvider;

            var cifsConfig = _configurationService.GetCifsConfigFromOptions();
            // A missing CIFS configuration leaves CICO off and the service account fields null.
            zoneConfig.EnableCICOforCIFS = IsTrue(cifsConfig?.CICOforCIFSenabled);
            zoneConfig.CicoCifsConfig.Domain = cifsConfig?.ServiceAccountDomain;
            zoneConfig.CicoCifsConfig.UserName = cifsConfig?.ServiceAccountUserName;

            var repository = zoneConfig.StorageRepositoryConfig;
            repository.Location = scConfig.StorageLocation;
            repository.UserName = scConfig.StorageUserName;
            // Encryption is shown as on unless the on-premise wrapper reports it disabled.
            repository.EnableEncryption = !_onPremiseWrapper.IsEncrDisabled();
            repository.DLPService.IsEnabled = IsTrue(scConfig.DLPEnabled);
            repository.DLPService.URL = scConfig.ICAPURL;
            repository.AntivirusService.IsEnabled = IsTrue(scConfig.AVEnabled);
            repository.AntivirusService.URL = scConfig.ICAPAVURL;
            repository.OfficeOnlinePreviewService.IsEnabled = IsTrue(scConfig.OnPremPreviewEnabled);
            repository.OfficeOnlinePreviewService.EnableOnlineOfficeEditing = IsTrue(scConfig.OnPremEditingEnabled);
            // The Office Online URL and the preview provider come from the WOPI server's options,
            // not from the config service result.
            repository.OfficeOnlinePreviewService.URL = _productOptions.WopiServer.OfficeOnlineServerUri?.ToString();
            repository.OfficeOnlinePreviewService.PreviewProvider = PreviewProviderConstants.ResolveProvider(_productOptions.WopiServer.PreviewProvider);

            var cloudConfig = _configurationService.GetCloudStorageUploaderSvcConfigValuesFromRegistry();
            // The Azure access key and the S3 secret key are not loaded, so they reach the form
            // unset.
            repository.AzureConfig.AccountName = cloudConfig?.AzureAccountName;
            repository.AzureConfig.ContainerName = cloudConfig?.AzureContainerName;
            repository.AmazonConfig.S3AccessKey = cloudConfig?.S3AccessKey;
            repository.AmazonConfig.BucketName = cloudConfig?.S3ContainerName;

            SetStorageProviderTypeList(model);
            return Task.FromResult(model);
        }

        /// <summary>
        /// Returns a model that has titles but is otherwise empty, in the ConfigurationLoadFailed
        /// state; the error uses an empty key, so it is a model-level error rather than one bound
        /// to a field.
        /// </summary>
        public Task<MeldaRixDataViewModel> GetFailedConfigViewModel(ModelStateDictionary modelState)
        {
            var model = GetBasicViewModel(new MeldaRixDataViewModel());
            model.State = StorageCenterState.ConfigurationLoadFailed;
            modelState.AddModelError(string.Empty, ConfigurationLoadFailedMessage);
            return Task.FromResult(model);
        }

        public void SetAvailableZoneList(MeldaRixDataViewModel model)
        {
            // Text and value are both the zone name, so the posted selection is a name; on save it
            // feeds ZoneNameSelected, and for a secondary it also feeds ZoneName.
            model.ZoneList = _onPremiseWrapper.GetZoneList(model.Config.IsMultitenant)
                .Select(zone => new SelectListItem(zone.Name, zone.Name))
                .ToList();
        }

        public void SetStorageProviderTypeList(MeldaRixDataViewModel model)
        {
            // There are always exactly these three options; each item's text and value are the
            // enum member name, for example "AmazonS3".
            model.StorageProviderTypeList = new[] { StorageProviderType.LocalStorage, StorageProviderType.WindowsAzure, StorageProviderType.AmazonS3 }
                .Select(type => new SelectListItem(type.ToString(), type.ToString()))
                .ToList();
        }

        /// <summary>
        /// Sets the page titles on the given model and returns the same instance, so it can wrap a
        /// new model inline.
        /// </summary>
        public MeldaRixDataViewModel GetBasicViewModel(MeldaRixDataViewModel model)
        {
            SetViewModelTitles(model);
            return model;
        }

        /// <summary>
        /// Validation runs first. Any error, whether from validation or from the save, is left in
        /// modelState, and the returned task is always already complete.
        /// </summary>
        public Task SaveStorageCenter(MeldaRixDataViewModel model, ModelStateDictionary modelState)
        {
            ValidateStorageCenter(model, modelState);
            if (!modelState.IsValid)
            {
                return Task.CompletedTask;
            }

            var options = _productOptions.StorageCenter;
            var zoneConfig = model.Config.ZoneConfig;
            var repository = zoneConfig.StorageRepositoryConfig;
            // State and type choose the action: SubmitCreate with Primary gives CreateZone,
            // SubmitCreate with Secondary gives IsJoin, and any other state leaves both false,
            // which means an update.
            var isCreation = model.State == StorageCenterState.SubmitCreate;
            var isPrimary = model.StorageCenterType == StorageCenterType.Primary;
            // A new passphrase is used only when editing was requested and the new field is
            // non-empty; otherwise the current passphrase is kept.
            var changePassphrase = model.Config.EditPassphrase && !string.IsNullOrEmpty(zoneConfig.NewPassphrase);
            // The registry passphrase is read once and serves as the fallback for both passphrase
            // fields below.
            var passphraseSaved = _onPremiseWrapper.GetPassPhraseFromRegistry();
            var externalAddress = zoneConfig.ExternalAddress ?? string.Empty;

            // With a passphrase change, Passphrase is the new one and PassphraseSaved is the old
            // one typed in, or the registry value if none was typed; without a change, Passphrase
            // is the typed one or the registry value, and PassphraseSaved is the registry value. A
            // primary uses the typed ZoneName and its own config service URL, while a secondary
            // uses the selected zone and the entered primary controller. The saved-side zone and
            // address values are null while nothing is configured, and the Azure and S3 flags are
            // set only when storage is enabled and that provider is selected.
            var context = new SaveConfigContext
            {
                CreateZone = isCreation && isPrimary,
                IsJoin = isCreation && !isPrimary,
                ChangePassphrase = changePassphrase,
                Passphrase = changePassphrase ? zoneConfig.NewPassphrase : (zoneConfig.Passphrase ?? passphraseSaved),
                PassphraseSaved = changePassphrase ? (zoneConfig.OldPassphrase ?? passphraseSaved) : passphraseSaved,
                ZoneName = (isPrimary ? zoneConfig.ZoneName : zoneConfig.SelectedZone) ?? string.Empty,
                ZoneNameSelected = zoneConfig.SelectedZone,
                ZoneNameSaved = string.IsNullOrEmpty(options.ZoneId) ? null : _onPremiseWrapper.GetZoneName(options.ZoneId),
                ZoneIdSaved = options.ZoneId,
                StorageCenterIdSaved = options.StorageCenterId,
                ExtAddress = externalAddress,
                ExtAddressSaved = string.IsNullOrEmpty(options.StorageCenterId) ? null : _onPremiseWrapper.GetExternalAddress(),
                QSdkAddress = externalAddress,
                HostName = zoneConfig.HostName ?? string.Empty,
                HostNameSaved = Dns.GetHostName(),
                PrimaryCS = (isPrimary ? options.ConfigServiceUrl : zoneConfig.PrimaryZoneController) ?? string.Empty,
                PrimaryCSSaved = options.PrimaryConfigServiceUrl,
                StorageLocation = repository.Location ?? string.Empty,
                StorageLocationSaved = options.StorageLocation,
                StorageUserName = repository.UserName ?? string.Empty,
                StorageUserNameSaved = options.StorageUserName,
                StoragePassword = repository.Password,
                IsStorageCenterEnabled = zoneConfig.EnableStorageZonesForMeldaRixData,
                StorageProviderTypeSelected = zoneConfig.SelectedStorageProviderType,
                IsAzureEnabled = zoneConfig.EnableStorageZonesForMeldaRixData && zoneConfig.SelectedStorageProviderType == StorageProviderType.WindowsAzure,
                IsS3Enabled = zoneConfig.EnableStorageZonesForMeldaRixData && zoneConfig.SelectedStorageProviderType == StorageProviderType.AmazonS3,
                AzureAccountName = repository.AzureConfig.AccountName ?? string.Empty,
                AzureSecretKey = repository.AzureConfig.AccessKey,
                AzureContainerName = repository.AzureConfig.ContainerName,
                S3AccessKey = repository.AmazonConfig.S3AccessKey,
                S3SecretKey = repository.AmazonConfig.S3SecretAccessKey,
                S3BucketName = repository.AmazonConfig.BucketName,
                WhiteList = zoneConfig.AllowedPaths,
                BlackList = zoneConfig.DeniedPaths,
                EnableDlp = repository.DLPService.IsEnabled,
                IcapDlpUrl = repository.DLPService.URL,
                EnableAV = repository.AntivirusService.IsEnabled,
                IcapAVUrl = repository.AntivirusService.URL,
                EnableOnPremPreviews = repository.OfficeOnlinePreviewService.IsEnabled,
                IsFilePreviewingEnabled = repository.OfficeOnlinePreviewService.IsEnabled,
                EnableOnPremEditing = repository.OfficeOnlinePreviewService.EnableOnlineOfficeEditing,
                IsFileEditingEnabled = repository.OfficeOnlinePreviewService.EnableOnlineOfficeEditing,
                OwaWopi = repository.OfficeOnlinePreviewService.IsEnabled,
                OwaUrl = repository.OfficeOnlinePreviewService.URL,
                OwaUrlSaved = _productOptions.WopiServer.OfficeOnlineServerUri?.ToString(),
                PreviewProvider = repository.OfficeOnlinePreviewService.PreviewProvider,
                IsCifsEnabled = zoneConfig.IsCIFSConnectorEnabled,
                EnableCicoForCifs = zoneConfig.EnableCICOforCIFS,
                ServiceAccountDomain = zoneConfig.CicoCifsConfig.Domain,
                ServiceAccountUserName = zoneConfig.CicoCifsConfig.UserName,
                ServiceAccountPassword = zoneConfig.CicoCifsConfig.Password,
                IsSPEnabled = zoneConfig.IsSPConnectorEnabled,
                IsEncryptionEnabled = repository.EnableEncryption,
                EnableEncryption = repository.EnableEncryption,
                StorageCenterConfig = _configurationService.GetSCConfigValuesFromRegistry(),
                IsMultiTenant = model.Config.IsMultitenant
            };

            // Save reports failure through its result here, not through an exception; the message
            // is logged and shown, with a fixed text in its place when it is null.
            var result = _adminService.Save(context);
            if (!result.IsSuccess)
            {
                _logger.LogError("SaveStorageCenter failed: {Message}", result.Message);
                modelState.AddModelError(string.Empty, result.Message ?? "Failed to save the StorageZones Controller configuration.");
            }

            return Task.CompletedTask;
        }

        public void ValidateDLPRequest(MeldaRixDataViewModel model)
        {
            _validateSZCUtils.ValidateDLPRequest(model);
        }

        public void ValidateAntivirusRequest(MeldaRixDataViewModel model)
        {
            _validateSZCUtils.ValidateAntivirusRequest(model);
        }

        public void ValidateAmazonRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            _validateSZCUtils.ValidateAmazonRequest(viewModel, modelState);
        }

        public void ValidateAzureRequest(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            _validateSZCUtils.ValidateAzureRequest(viewModel, modelState);
        }

        public void ValidateStorageCenter(MeldaRixDataViewModel viewModel, ModelStateDictionary modelState)
        {
            _validateSZCUtils.ValidateStorageCenter(viewModel, modelState);
        }

        /// <summary>
        /// The titles are fixed strings and are the same in every state.
        /// </summary>
        public void SetViewModelTitles(MeldaRixDataViewModel model)
        {
            model.SetBasicViewModelProperties(
                "Configuration",
                "StorageZones Controller Configuration",
                "Configure the StorageZone this StorageZones Controller belongs to, its storage and its connectors.");
        }

        /// <summary>
        /// Case-insensitive match against "True": "TRUE" and "true" give true, while null, "1" and
        /// "yes" give false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }
    }
}

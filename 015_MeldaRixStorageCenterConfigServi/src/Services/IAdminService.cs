/*
 * Contract for the admin setup operations: reading registry flags and the primary config server
 * role, validating ICAP URLs, listing S3 buckets and Azure containers from credentials,
 * configuring SharePoint and OWA WOPI URLs, writing single config values, and saving the whole
 * setup from a SaveConfigContext.
 */
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface IAdminService
    {
        bool IsAzureEnabledInRegistry();
        bool IsS3EnabledInRegistry();
        bool IsPrimaryConfigServer();
        BaseActionResult ValidateIcapDlpUrl(string icapUrlInput);
        BaseActionResult ValidateIcapAVUrl(string icapUrlInput);
        S3CredentialsValidationResult GetS3BucketList(string s3AccessKey, string s3SecretKey);
        AzureCredentialsValidationResult GetAzureContainerList(string azureAccountName, string azureSecretKey);
        BaseActionResult ConfigureSharePoint(string passPhrase);
        bool IsConnectorsConfigured();
        BaseActionResult ConfigureOwaWopiUrls(string sOwaUrl, string sExtAddress, string zoneId, string previewProvider = null);
        void SetConfigValues(string keyName, string value, string storageLocation, string fileName);
        BaseActionResult Save(SaveConfigContext context);
    }
}

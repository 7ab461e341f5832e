/*
 * Contract for admin operations. It covers registry feature checks and ICAP URL and
 * cloud-credential validation, which return result objects. It also covers SharePoint and OWA
 * setup, writing single config values, and Save, which takes a SaveConfigContext holding every
 * setting and returns a BaseActionResult.
 */
using MeldaRix.Libraries.StorageCenter.Enum;
using MeldaRix.Libraries.StorageCenter.ResultCodes;
using MeldaRix.Libraries.V6Options;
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

        BaseActionResult ConfigureOwaWopiUrls(string sOwaUrl, string sExtAddress, string zoneId);

        void SetConfigValues(string keyName, string value, string storageLocation, string fileName);

        BaseActionResult Save(SaveConfigContext context);
    }
}

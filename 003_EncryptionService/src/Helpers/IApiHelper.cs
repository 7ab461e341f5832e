/*
 * Declares the asynchronous remote calls the encryption work uses, keyed by a zone id. They fetch
 * expired zone secrets, file metadata batches, tenant subdomains and an item's download URL, and
 * report encryption status and counts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EncryptionService.Models;

namespace EncryptionService.Helpers
{
    public interface IApiHelper
    {
        Task<List<ZoneSecret>> GetExpiredZoneSecretsAsync(string zoneId);

        Task<Uri> GetDownloadUrlAsync(string itemid, string subdomain);

        Task SendEncryptionStatusAsync(string zoneId, bool isEncryptionNeeded, bool isMultitenant, bool wasEncryptionToggledBack, DateTime runTime);

        /// <summary>
        /// Takes a creation date window, a batch size and a minItemId, and returns one
        /// ZoneFileMetadataBatch for each call.
        /// </summary>
        Task<ZoneFileMetadataBatch> GetFilesMetaDataAsync(string zoneId, DateTime creationMinDate, DateTime creationMaxDate, int batchSize, string minItemId, string subdomain);

        Task<List<string>> GetSubdomainsForMultiTenantAsync(string zoneId);

        Task UpdateEncryptedFilesStatusAsync(string zoneId, long successCount, long failureCount, string minItemId);
    }
}

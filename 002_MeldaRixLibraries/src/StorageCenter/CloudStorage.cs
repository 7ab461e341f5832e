/*
 * Derives 16-byte keys from a passphrase and asks the storage center service to copy a file into
 * its local cache. The cache request reads the service URL and zone ID from configuration, signs
 * the URL with the zone secret, and posts it synchronously, throwing when the status is not a
 * success.
 */
using log4net;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Security.ZoneAuthentication;
using StorageCenter.EncryptionLibrary;
using System;
using System.IO.Compression;
using System.Net;
using WebClient = System.Net.WebClient;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using V6Config = MeldaRix.Libraries.V6Compatibility.V6Config;
using WebProxy = System.Net.WebProxy;
using WebRequest = System.Net.WebRequest;
using MeldaRix.Api.Client;

using System.Net.Mail;
using MeldaRix.Security.ZoneAuthentication.UrlSigning;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter
{
    public class CloudStorage : ICloudStorage
    {
        public byte[] GetRawKeyBytes(string randomizedPassphrase, string initializationVector = null)
        {
            // Null and empty vectors both take the Rfc2898DeriveBytes path, while any other vector
            // becomes the UTF-8 salt, so the two paths give different keys for one passphrase.
            if (string.IsNullOrEmpty(initializationVector))
            {
                var kdVector = new Rfc2898DeriveBytes(randomizedPassphrase, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                return kdVector.GetBytes(16);
            }

            // PBKDF2 with HMAC-SHA256 and 10000 iterations, returning 16 bytes.
            return KeyDerivation.Pbkdf2(randomizedPassphrase, System.Text.Encoding.UTF8.GetBytes(initializationVector), KeyDerivationPrf.HMACSHA256, 10000, 16);
        }

        public void CopyFileToLocalCache(string basePath, string filePath)
        {
            var storageCenterUrl = V6Config.Get<StorageCenterOptions>().StorageCenterUrl;
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;

            // Both paths are URL-encoded so characters such as & stay inside their query values,
            // and TrimEnd avoids a double slash when the configured URL ends in one.
            var endpoint = $"{storageCenterUrl.TrimEnd('/')}/copytolocalcache?bp={HttpUtility.UrlEncode(basePath)}&fp={HttpUtility.UrlEncode(filePath)}";
            var signer = new UrlSigner(
            new ZoneSecretFinder(
                new ZoneSecretRepository(zoneId, OnPremise.GetZoneSecret())),
                new Clock());
            var uri = signer.Sign(new Uri(endpoint), applicationControlPlaneId: zoneId);

            var client = new HttpClient();
            // The POST carries no body, so the paths travel only in the signed query string.
            var response = client.PostAsync(uri, null).GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                // The response body goes into the exception message so the service's own error
                // text is kept.
                var error = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new ApplicationException($"Failed to cache file. Status: {response.StatusCode}, Error: {error}");
            }
        }
    }
}

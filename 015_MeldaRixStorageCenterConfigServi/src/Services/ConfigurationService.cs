/*
 * Reads and writes a service's configuration sections and converts between stored option objects
 * and the API model types: connector lists, CIFS, cloud uploader, SharePoint, storage center, and
 * the key/value info maps. Reads come either from the static V6Config accessor or from the
 * injected ProductOptionsWriterContainer. Writes go through writable wrappers whose TryUpdate,
 * AddUpdate/CommitUpdates or UpdateFrom report the outcome, and a CallResult converts to bool.
 * Secret-like fields are stored with platform protection but exchanged with callers in AES form,
 * so getters call FromDPAPIToAes or ReencryptProtectedDataToAes and setters call FromAesToDPAPI.
 * Most setters queue one command per non-empty incoming field, so an empty field means "leave the
 * stored value as is". SetAllConfigInRegistry drives the section setters in a fixed order and
 * stops at the first false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected dependencies, so concurrent callers share only
    /// what the options container and V6Config hold.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Container of writable option sections (StorageCenter,
        /// CloudStorageUploaderServiceOptions, SharePointConnector, NetworkShareConnector,
        /// WopiServer, AntivirusScanTask, DlpScanTask); each is read through Value and changed
        /// through TryUpdate, AddUpdate or UpdateFrom.
        /// </summary>
        private readonly ProductOptionsWriterContainer _productOptions;
        /// <summary>
        /// Supplies the passphrase and the AES encryption that ReencryptProtectedDataToAes uses to
        /// turn platform-protected values into AES text.
        /// </summary>
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        /// <summary>
        /// Unprotects and protects Base64 values with platform encryption; used directly for the
        /// Azure account name and inside ReencryptProtectedDataToAes.
        /// </summary>
        private readonly IPlatformEncryptionWrapper _platformEncryptionWrapper;
        private readonly ILogger<ConfigurationService> _logger;

        /// <summary>
        /// The three service dependencies are checked and a null one throws ArgumentNullException
        /// here, while productOptions is stored as given.
        /// </summary>
        public ConfigurationService(ProductOptionsWriterContainer productOptions,
                                    IOnPremiseWrapper onPremiseWrapper, 
                                    IPlatformEncryptionWrapper platformEncryptionWrapper,
                                    ILogger<ConfigurationService> logger)
        {
            _productOptions = productOptions;
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
            _platformEncryptionWrapper = platformEncryptionWrapper ?? throw new ArgumentNullException(nameof(platformEncryptionWrapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Both lists come from the network share options only, with V6Config.Get called once per
        /// property; the setter writes the same lists to both SharePoint and network share options,
        /// so after a fully successful set the two sections agree.
        /// </summary>
        public ConnectorsConfig GetConnectorsConfigValuesFromRegistry()
        {
            return new ConnectorsConfig {
                BlackList = V6Config.Get<NetworkShareConnectorOptions>().BlackList,
                WhiteList = V6Config.Get<NetworkShareConnectorOptions>().WhiteList,
            };
        }

        public bool SetConnectorsConfigValuesInRegistry(ConnectorsConfig connectorsConfig)
        {
            // Null input yields false without reading or writing any options.
            if (connectorsConfig == null)
            {
                return false;
            }

            var nsWritable = V6Config.GetWritable<NetworkShareConnectorOptions>();
            var spWritable = V6Config.GetWritable<SharePointConnectorOptions>();

            // The && short-circuits on the CallResult converted to bool: the SharePoint update
            // runs first and, if it fails, the network share lists are not touched; if SharePoint
            // succeeds and network share fails, the two sections end up holding different lists.
            return spWritable.TryUpdate(x =>
                {
                    x.BlackList = connectorsConfig.BlackList;
                    x.WhiteList = connectorsConfig.WhiteList;
                })
                && nsWritable.TryUpdate(x =>
                    {
                        x.BlackList = connectorsConfig.BlackList;
                        x.WhiteList = connectorsConfig.WhiteList;
                    });
        }

        /// <summary>
        /// Builds the V5 API model from network share and CICO options together, then converts its
        /// protected fields to AES form with FromDPAPIToAes before returning it.
        /// </summary>
        public CIFSConfig GetCifsConfigFromOptions()
        {
            var networkShareOptions = V6Config.Get<NetworkShareConnectorOptions>();
            var cicoOptions = V6Config.Get<CicoServiceOptions>();
            return networkShareOptions.ToV5ApiModel(cicoOptions).FromDPAPIToAes();
        }

        /// <summary>
        /// Writes network share fields first and CICO fields second, each as one TryUpdate batch.
        /// Only non-empty strings produce commands, so a config with ReadEnabled "true" and every
        /// other field empty queues a single SetIsReadEnabled and leaves the CICO options
        /// untouched.
        /// </summary>
        public bool SetCifsConfigUsingOptions(CIFSConfig cifsConfig)
        {
            if (cifsConfig == null)
            {
                return false;
            }

            try
            {
                // Each command takes the options object and returns a CallResult; the list is
                // handed to TryUpdate as an array so the whole section is updated in one call.
                var nsCommands = new List<Func<NetworkShareConnectorOptions, CallResult>>();
                var nsOptions = V6Config.GetWritable<NetworkShareConnectorOptions>();
                if(!string.IsNullOrEmpty(cifsConfig.ReadEnabled))
                {
                    nsCommands.Add(x => x.SetIsReadEnabled(cifsConfig.ReadEnabled));
                }
                if(!string.IsNullOrEmpty(cifsConfig.WriteEnabled))
                {
                    nsCommands.Add(x => x.SetIsWriteEnabled(cifsConfig.WriteEnabled));
                }
                if(!string.IsNullOrEmpty(cifsConfig.TempData3))
                {
                    // The stored TempData3 is passed as the second argument to FromAesToDPAPI; the
                    // lambda reads nsOptions.Value when TryUpdate invokes it, not when it is
                    // queued.
                    nsCommands.Add(x => x.SetTempData3(cifsConfig.TempData3.FromAesToDPAPI(nsOptions.Value.TempData3)));
                }

                // An empty command list skips the write entirely. A failed CallResult carrying an
                // Exception is rethrown so the catch below can classify it; a failed result with
                // no exception is not raised, and execution moves on to the CICO options.
                if(nsCommands.Any())
                {
                    var nsCallResult = nsOptions.TryUpdate(nsCommands.ToArray());
                    if(!nsCallResult && nsCallResult.Exception != null)
                    {
                        throw nsCallResult.Exception;
                    }
                }

                // This part runs only if the network share batch did not throw; if it threw, no
                // CICO command is built or applied.
                var cicoCommands = new List<Func<CicoServiceOptions, CallResult>>();
                var cicoOptions = V6Config.GetWritable<CicoServiceOptions>();
                if(!string.IsNullOrEmpty(cifsConfig.CICOConfigChangeTime))
                {
                    cicoCommands.Add(x => x.SetConfigurationChangeTimestamp(cifsConfig.CICOConfigChangeTime));
                }
                if(!string.IsNullOrEmpty(cifsConfig.CICOforCIFSenabled))
                {
                    cicoCommands.Add(x => x.SetIsEnabled(cifsConfig.CICOforCIFSenabled));
                }
                if(!string.IsNullOrEmpty(cifsConfig.ServiceAccountDomain))
                {
                    cicoCommands.Add(x => x.SetServiceAccountDomain(cifsConfig.ServiceAccountDomain));
                }
                if(!string.IsNullOrEmpty(cifsConfig.ServiceAccountUserName))
                {
                    cicoCommands.Add(x => x.SetServiceAccountUserName(cifsConfig.ServiceAccountUserName));
                }
                if(!string.IsNullOrEmpty(cifsConfig.TempData4))
                {
                    // Same pattern as TempData3: the currently stored CICO TempData4 goes in as
                    // the second argument to the conversion.
                    cicoCommands.Add(x => x.SetTempData4(cifsConfig.TempData4.FromAesToDPAPI(cicoOptions.Value.TempData4)));
                }

                if (cicoCommands.Any())
                {
                    var cicoCallResult = cicoOptions.TryUpdate(cicoCommands.ToArray());
                    if (!cicoCallResult && cicoCallResult.Exception != null)
                    {
                        throw cicoCallResult.Exception;
                    }
                }

                // Reaching here means neither batch threw; true is returned even when no command
                // was queued at all.
                return true;
            }
            catch (Exception exc)
            {
                // I/O, security, disposal, access and argument failures (ArgumentException also
                // covers subclasses such as ArgumentNullException) become false; any other
                // exception is rethrown by the bare throw with its stack intact.
                if (exc is IOException || exc is SecurityException || exc is ObjectDisposedException || exc is UnauthorizedAccessException || exc is ArgumentException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Looks the key up in the StorageCenter CIFSInfo map and returns null when it is absent;
        /// because the map is used as a Dictionary&lt;string, string&gt;, a null keyName makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        public CIFSInfo GetCifsConnectorFromRegistry(string keyName)
        {
            if (!_productOptions.StorageCenter.Value.CIFSInfo.TryGetValue(keyName, out var value))
            {
                return null;
            }
            return new CIFSInfo(keyName, value);
        }

        /// <summary>
        /// Delegates to DeleteItemFromInfo with an accessor that selects the CIFSInfo map.
        /// </summary>
        public bool DeleteCifsConnectorFromRegistry(string keyName)
        {
            return DeleteItemFromInfo(x => x.CIFSInfo, keyName);
        }

        public List<CIFSInfo> GetCifsConnectorsFromRegistry()
        {
            // Builds a new list from the map entries, so changing the returned list does not
            // change the stored options.
            return _productOptions.StorageCenter.Value.CIFSInfo.Select(sub => new CIFSInfo(sub.Key, sub.Value)).ToList();
        }

        /// <summary>
        /// Replaces the whole CIFSInfo map rather than merging: entries whose key or value fails
        /// HasValue are dropped, and stored entries missing from the list disappear. Two entries
        /// with the same key make ToDictionary throw ArgumentException inside the update delegate.
        /// A null list returns false.
        /// </summary>
        public bool SetCifsConnectorsInfoInRegistry(List<CIFSInfo> cifss)
        {
            if (cifss == null)
            {
                return false;
            }

            return _productOptions.StorageCenter.TryUpdate(o =>
            {
                o.CIFSInfo = cifss
                    .Where(x => x.cifsInfo.Key.HasValue() && x.cifsInfo.Value.HasValue())
                    .ToDictionary(x => x.cifsInfo.Key, x => x.cifsInfo.Value);
            });
        }

        /// <summary>
        /// Adds or overwrites one CIFSInfo entry through the indexer and keeps the others. If the
        /// key or value fails HasValue, nothing is written and the initial CallResult.Success() is
        /// returned, which converts to true.
        /// </summary>
        public bool SetCifsConnectorInfoInRegistry(CIFSInfo cifs)
        {
            if (cifs == null)
            {
                return false;
            }

            var result = CallResult.Success();
            if (cifs.cifsInfo.Key.HasValue())
            {
                if (cifs.cifsInfo.Value.HasValue())
                {
                    result = _productOptions.StorageCenter.TryUpdate(o =>
                    {
                        o.CIFSInfo[cifs.cifsInfo.Key] = cifs.cifsInfo.Value;
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the uploader config for callers. Plain settings are copied and the account name
        /// is read with FromDPAPI. The other secret-like fields are unprotected and re-encrypted
        /// with the passphrase by ReencryptProtectedDataToAes, which turns any per-field failure
        /// into an empty string instead of an exception.
        /// </summary>
        public CloudStorageUploaderConfig GetCloudStorageUploaderSvcConfigValuesFromRegistry()
        {
            var cloudStorageUploaderConfig = new CloudStorageUploaderConfig();
            try
            {                
                // The passphrase is fetched once and reused for every re-encryption below; if it
                // is empty, each re-encrypted field comes back as string.Empty.
                var passphrase = _onPremiseWrapper.GetPassPhraseFromRegistry();
                cloudStorageUploaderConfig.AzureEndpointSuffix = _productOptions.CloudStorageUploaderServiceOptions.Value.AzureEndpointSuffix;
                cloudStorageUploaderConfig.S3EndpointAddress = _productOptions.CloudStorageUploaderServiceOptions.Value.S3EndpointAddress;
                cloudStorageUploaderConfig.S3ForcePathStyle = _productOptions.CloudStorageUploaderServiceOptions.Value.S3ForcePathStyle;
                // StorageProvider is exposed through ToString; the setter passes that text back to
                // SetStorageProvider.
                cloudStorageUploaderConfig.StorageProvider = _productOptions.StorageCenter.Value.StorageProvider.ToString();

                // These are encrypted using platform encryption and need to be decrypted and encrypted as Aes for consumption in V5Service
                cloudStorageUploaderConfig.AzureAccountName = _productOptions.CloudStorageUploaderServiceOptions.Value.AzureAccountName.FromDPAPI();
                cloudStorageUploaderConfig.AzureSecretKey = ReencryptProtectedDataToAes(_productOptions.CloudStorageUploaderServiceOptions.Value.AzureSecretKey, passphrase, "AzureSecretKey");
                cloudStorageUploaderConfig.AzureContainerName = ReencryptProtectedDataToAes(_productOptions.CloudStorageUploaderServiceOptions.Value.AzureContainerName, passphrase, "AzureContainerName");
                cloudStorageUploaderConfig.S3AccessKey = ReencryptProtectedDataToAes(_productOptions.CloudStorageUploaderServiceOptions.Value.S3AccessKey, passphrase, "S3AccessKey");
                // The stored bucket name is returned under the S3ContainerName property; the
                // setter maps S3ContainerName back to SetS3BucketName.
                cloudStorageUploaderConfig.S3ContainerName = ReencryptProtectedDataToAes(_productOptions.CloudStorageUploaderServiceOptions.Value.S3BucketName, passphrase, "S3ContainerName");
                cloudStorageUploaderConfig.S3SecretKey = ReencryptProtectedDataToAes(_productOptions.CloudStorageUploaderServiceOptions.Value.S3SecretKey, passphrase, "S3SecretKey");

            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "GetCloudStorageUploaderSvcConfigValuesFromRegistry Exception");
                // Only I/O, security, disposal and access failures become null, after being
                // logged; ArgumentException is not in this list, unlike in the setters, so it
                // propagates to the caller.
                if (exc is IOException || exc is SecurityException || exc is ObjectDisposedException || exc is UnauthorizedAccessException)
                {                    
                        return null;
                }
                throw;
            }

            return cloudStorageUploaderConfig;
        }

        /// <summary>
        /// Writes StorageProvider to the StorageCenter section first, as its own update, then
        /// batches all uploader fields into one TryUpdate on CloudStorageUploaderServiceOptions. If
        /// the first update throws, the uploader batch is not attempted. Empty incoming fields
        /// queue nothing and keep their stored values.
        /// </summary>
        public bool SetCloudStorageUploaderServiceConfigValuesInRegistry(CloudStorageUploaderConfig cloudStorageUploaderConfig)
        {
            _logger.LogDebug("SetCloudStorageUploaderServiceConfigValuesInRegistry - Enter");
            if (cloudStorageUploaderConfig == null)
            {
                return false;
            }

            try
            {
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.StorageProvider))
                {
                    var callResult = _productOptions.StorageCenter.TryUpdate(x => x.SetStorageProvider(cloudStorageUploaderConfig.StorageProvider));
                    if(!callResult && callResult.Exception != null)
                    {
                        throw callResult.Exception;
                    }
                }

                _onPremiseWrapper.GetPassPhraseFromRegistry();

                var cusCommands = new List<Func<CloudStorageUploaderServiceOptions, CallResult>>();
                // The account name is protected with ProtectBase64 rather than FromAesToDPAPI. It
                // is compared with the unprotected stored value and rewritten only when they
                // differ. If unprotecting fails, the empty catch leaves unprotected as
                // string.Empty, so any non-empty incoming name differs and is written.
                if (!string.IsNullOrEmpty(cloudStorageUploaderConfig.AzureAccountName))
                {
                    var unprotected = string.Empty;
                    try
                    {
                        unprotected = _platformEncryptionWrapper.UnprotectBase64(_productOptions.CloudStorageUploaderServiceOptions.Value.AzureAccountName);
                    }
                    catch {}

                    if(unprotected != cloudStorageUploaderConfig.AzureAccountName)
                    {
                        cusCommands.Add(x => x.SetAzureAccountName(_platformEncryptionWrapper.ProtectBase64(cloudStorageUploaderConfig.AzureAccountName)));
                    }
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.AzureSecretKey))
                {
                    // Each AES-form secret is converted with FromAesToDPAPI, with the currently
                    // stored protected value as the second argument; the lambda reads that stored
                    // value when TryUpdate invokes it.
                    cusCommands.Add(x => x.SetAzureSecretKey(cloudStorageUploaderConfig.AzureSecretKey.FromAesToDPAPI(_productOptions.CloudStorageUploaderServiceOptions.Value.AzureSecretKey)));
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.AzureContainerName))
                {
                    cusCommands.Add(x => x.SetAzureContainerName(cloudStorageUploaderConfig.AzureContainerName.FromAesToDPAPI(_productOptions.CloudStorageUploaderServiceOptions.Value.AzureContainerName)));
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.AzureEndpointSuffix))
                {
                    cusCommands.Add(x => x.SetAzureEndpointSuffix(cloudStorageUploaderConfig.AzureEndpointSuffix));
                }

                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.S3EndpointAddress))
                {
                    cusCommands.Add(x => x.SetS3EndpointAddress(cloudStorageUploaderConfig.S3EndpointAddress));
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.S3ForcePathStyle))
                {
                    cusCommands.Add(x => x.SetS3ForcePathStyle(cloudStorageUploaderConfig.S3ForcePathStyle));
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.S3AccessKey))
                {
                    cusCommands.Add(x => x.SetS3AccessKey(cloudStorageUploaderConfig.S3AccessKey.FromAesToDPAPI(_productOptions.CloudStorageUploaderServiceOptions.Value.S3AccessKey)));
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.S3SecretKey))
                {
                    cusCommands.Add(x => x.SetS3SecretKey(cloudStorageUploaderConfig.S3SecretKey.FromAesToDPAPI(_productOptions.CloudStorageUploaderServiceOptions.Value.S3SecretKey)));
                }
                if(!string.IsNullOrEmpty(cloudStorageUploaderConfig.S3ContainerName))
                {
                    // The API model's S3ContainerName is written to the bucket name option, which
                    // mirrors the getter's mapping.
                    cusCommands.Add(x => x.SetS3BucketName(cloudStorageUploaderConfig.S3ContainerName.FromAesToDPAPI(_productOptions.CloudStorageUploaderServiceOptions.Value.S3BucketName)));
                }

                // When every uploader field was empty, nothing is written here, yet the method
                // still logs success and returns true.
                if(cusCommands.Any())
                {
                    var cusCallResult = _productOptions.CloudStorageUploaderServiceOptions.TryUpdate(cusCommands.ToArray());
                    if(!cusCallResult && cusCallResult.Exception != null)
                    {
                        throw cusCallResult.Exception;
                    }
                }

                _logger.LogInformation("SetCloudStorageUploaderServiceConfigValuesInRegistry Writing Setting values succeeded");
                return true;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "SetCloudStorageUploaderServiceConfigValuesInRegistry Exception");
                // Same classification as the other setters: the listed exception types become
                // false after logging, and anything else is rethrown.
                if (exc is IOException || exc is SecurityException || exc is ObjectDisposedException || exc is UnauthorizedAccessException || exc is ArgumentException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Replaces the whole QueueServerInfo map with the filtered list: entries whose key or
        /// value fails HasValue are dropped, and duplicate keys make ToDictionary throw
        /// ArgumentException inside the update.
        /// </summary>
        public bool SetQueueServersInRegistry(List<QueueServerInfo> queueServers)
        {
            if (queueServers == null)
            {
                return false;
            }
            return _productOptions.StorageCenter.TryUpdate(o =>
            {
                o.QueueServerInfo = queueServers
                    .Where(x => x.queueServerInfo.Key.HasValue() && x.queueServerInfo.Value.HasValue())
                    .ToDictionary(x => x.queueServerInfo.Key, x => x.queueServerInfo.Value);
            });
        }

        /// <summary>
        /// Adds or overwrites a single queue server entry and leaves the rest of the map alone; an
        /// entry whose key or value fails HasValue is ignored and reported as success.
        /// </summary>
        public bool SetQueueServerInfoInRegistry(QueueServerInfo queueServer)
        {
            if (queueServer == null)
            {
                return false;
            }

            var result = CallResult.Success();
            if (queueServer.queueServerInfo.Key.HasValue())
            {
                if (queueServer.queueServerInfo.Value.HasValue())
                {
                    result = _productOptions.StorageCenter.TryUpdate(o =>
                    {
                        o.QueueServerInfo[queueServer.queueServerInfo.Key] = queueServer.queueServerInfo.Value;
                    });
                }
            }

            return result;
        }

        public List<QueueServerInfo> GetQueueServersFromRegistry()
        {
            // Returns a new list of wrappers built from the current map; it is not linked to the
            // stored options.
            return _productOptions.StorageCenter.Value.QueueServerInfo.Select(sub => new QueueServerInfo(sub.Key, sub.Value)).ToList();
        }

        public QueueServerInfo GetQueueServerFromRegistry(string keyName)
        {
            // Absent keys yield null; a null keyName throws from TryGetValue.
            if (!_productOptions.StorageCenter.Value.QueueServerInfo.TryGetValue(keyName, out var value))
            {
                return null;
            }
            return new QueueServerInfo(keyName, value);
        }

        public bool DeleteQueueServerFromRegistry(string keyName)
        {
            // Delegates to DeleteItemFromInfo with an accessor that selects the QueueServerInfo
            // map.
            return DeleteItemFromInfo(x => x.QueueServerInfo, keyName);
        }

        /// <summary>
        /// Booleans are returned as lowercase strings, so true becomes "true" through
        /// ToString().ToLower(), and TempData4 is converted to AES form. I/O, security, disposal
        /// and access failures are logged and yield null; anything else is rethrown.
        /// </summary>
        public SharePointConfig GetSharePointConfigValuesFromRegistry()
        {
            try
            {
                return new SharePointConfig
                {
                    ReadEnabled = V6Config.Get<SharePointConnectorOptions>().IsReadEnabled.ToString().ToLower(),
                    WriteEnabled = V6Config.Get<SharePointConnectorOptions>().IsWriteEnable.ToString().ToLower(),
                    TempData4 = V6Config.Get<SharePointConnectorOptions>().TempData4.FromDPAPIToAes(),
                };
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "GetSharePointConfigValuesFromRegistry Exception");
                if (exc is IOException || exc is SecurityException || exc is ObjectDisposedException || exc is UnauthorizedAccessException)
                {
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Unlike the other section setters, this one queues commands on the container's
        /// SharePointConnector with AddUpdate and applies them with a single CommitUpdates call;
        /// empty fields queue nothing.
        /// </summary>
        public bool SetSharePointConfigValuesInRegistry(SharePointConfig storageCenterSharePointConfig)
        {
            _logger.LogDebug("SetSharePointConfigValuesInRegistry - Enter");
            if (storageCenterSharePointConfig == null)
            {
                return false;
            }

            try
            {
                var spWritable = _productOptions.SharePointConnector;

                if (!string.IsNullOrEmpty(storageCenterSharePointConfig.ReadEnabled))
                {
                    spWritable.AddUpdate(x => x.SetIsReadEnabled(storageCenterSharePointConfig.ReadEnabled));
                }
                if (!string.IsNullOrEmpty(storageCenterSharePointConfig.WriteEnabled))
                {
                    spWritable.AddUpdate(x => x.SetIsWriteEnabled(storageCenterSharePointConfig.WriteEnabled));
                }
                if (!string.IsNullOrEmpty(storageCenterSharePointConfig.TempData4))
                {
                    // The lambda reads spWritable.Value.TempData4 when the queued update is
                    // invoked, not when it is queued.
                    spWritable.AddUpdate(x => x.SetTempData4(storageCenterSharePointConfig.TempData4.FromAesToDPAPI(spWritable.Value.TempData4)));
                }

                spWritable.CommitUpdates();

                _logger.LogDebug("SetSharePointConfigValuesInRegistry Writing Setting values succeeded");
                return true;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "SetSharePointConfigValuesInRegistry Exception");
                if (exc is IOException || exc is SecurityException || exc is ObjectDisposedException || exc is UnauthorizedAccessException || exc is ArgumentException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Replaces the whole SharePointInfo map from the list, dropping entries whose key or value
        /// fails HasValue; duplicate keys make ToDictionary throw ArgumentException inside the
        /// update.
        /// </summary>
        public bool SetSharePointConnectorsInfoInRegistry(List<SharePointInfo> spis)
        {
            if (spis == null)
            {
                return false;
            }

            return _productOptions.StorageCenter.TryUpdate(o => 
            {
                o.SharePointInfo = spis.Where(spi => spi.sharePointInfo.Key.HasValue() && spi.sharePointInfo.Value.HasValue())
                    .ToDictionary(x => x.sharePointInfo.Key, x => x.sharePointInfo.Value);
            });
        }

        /// <summary>
        /// Adds or overwrites one SharePoint entry; an incomplete entry is skipped and success,
        /// which converts to true, is returned.
        /// </summary>
        public bool SetSharePointConnectorInfoInRegistry(SharePointInfo spi)
        {
            if (spi == null)
            {
                return false;
            }

            var result = CallResult.Success();
            if (spi.sharePointInfo.Key.HasValue())
            {
                if (spi.sharePointInfo.Value.HasValue())
                {
                    result = _productOptions.StorageCenter.TryUpdate(o =>
                    {
                        o.SharePointInfo[spi.sharePointInfo.Key] = spi.sharePointInfo.Value;
                    });
                }
            }

            return result;
        }

        public List<SharePointInfo> GetSharePointConnectorsFromRegistry()
        {
            return _productOptions.StorageCenter.Value.SharePointInfo.Select(sub => new SharePointInfo(sub.Key, sub.Value)).ToList();
        }

        public SharePointInfo GetSharePointConnectorFromRegistry(string keyName)
        {
            // Absent keys yield null; a null keyName throws from TryGetValue.
            if (!_productOptions.StorageCenter.Value.SharePointInfo.TryGetValue(keyName, out var value))
            {
                return null;
            }
            return new SharePointInfo(keyName, value);
        }

        public bool DeleteSharePointConnectorFromRegistry(string keyName)
        {
            return DeleteItemFromInfo(x => x.SharePointInfo, keyName);
        }

        /// <summary>
        /// Collects values from seven option sections into one model. Booleans become lowercase
        /// "true"/"false" strings and protected fields are converted to AES form. StorageLocation
        /// loses every trailing directory separator, so on Windows "D:\Store\" becomes "D:\Store",
        /// while a null location stays null through the ?. operator.
        /// </summary>
        public StorageCenterConfig GetSCConfigValuesFromRegistry()
        {
            return new StorageCenterConfig
            {
                AVEnabled = _productOptions.AntivirusScanTask.Value.IsEnabled.ToString().ToLower(),
                ICAPAVURL = _productOptions.AntivirusScanTask.Value.IcapRespModUrl,
                DLPEnabled = _productOptions.DlpScanTask.Value.IsEnabled.ToString().ToLower(),
                ICAPURL = _productOptions.DlpScanTask.Value.IcapReqModUrl,
                CIFSEnabled = _productOptions.NetworkShareConnector.Value.IsEnabled.ToString().ToLower(),
                StorageLocation = _productOptions.StorageCenter.Value.StorageLocation?.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                ZoneID = _productOptions.StorageCenter.Value.ZoneId,
                IsMultiTenant = _productOptions.StorageCenter.Value.IsMultiTenant.ToString().ToLower(),
                StorageCenterEnabled = _productOptions.StorageCenter.Value.IsEnabled.ToString().ToLower(),
                SPEnabled = _productOptions.SharePointConnector.Value.IsEnabled.ToString().ToLower(),
                HighConcurrencyEnabled = _productOptions.StorageCenter.Value.IsHighConcurrencyEnabled.ToString().ToLower(),
                OnPremEditingEnabled = _productOptions.WopiServer.Value.IsEditingEnabled.ToString().ToLower(),
                OnPremPreviewEnabled = _productOptions.WopiServer.Value.IsPreviewEnabled.ToString().ToLower(),
                PathSelection = _productOptions.StorageCenter.Value.PathSelection,
                PathSelectionParams = _productOptions.StorageCenter.Value.PathSelectionParams,
                MeldaRixUrl = _productOptions.StorageCenter.Value.MeldaRixUrl,
                TempData2 = _productOptions.StorageCenter.Value.TempData2.FromDPAPIToAes(),
                StorageProvider = _productOptions.StorageCenter.Value.StorageProvider.ToString(),
                StorageUserName = _productOptions.StorageCenter.Value.StorageUserName,
                StorageTempData = _productOptions.StorageCenter.Value.StorageTempData.FromDPAPIToAes(),
            };
        }

        /// <summary>
        /// Opens a logging scope through an explicit extension call, then writes six sections in
        /// order: StorageCenter, WopiServer, NetworkShareConnector, SharePointConnector,
        /// AntivirusScanTask and DlpScanTask. A failed CallResult carrying an exception is thrown
        /// out of the method, since there is no catch here. Later sections are then not written,
        /// and this method does not undo the earlier ones.
        /// </summary>
        public bool SetSCConfigValuesInRegistry(StorageCenterConfig storageCenterConfig)
        {
            using (MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, "SetSCConfigValuesInRegistry"))
            {
                var scCommands = new List<Func<StorageCenterOptions, CallResult>>();
                // Optional StorageCenter fields are queued only when HasValue holds. The flags go
                // through bool.Parse, which accepts "true" or "false" in any letter case, so the
                // lowercase strings from GetSCConfigValuesFromRegistry round-trip; other text
                // throws FormatException.
                if (storageCenterConfig.StorageLocation.HasValue())
                {
                    scCommands.Add(x => x.SetStorageLocation(storageCenterConfig.StorageLocation));
                }
                if(storageCenterConfig.StorageCenterEnabled.HasValue())
                {
                    scCommands.Add(x => x.SetIsEnabled(bool.Parse(storageCenterConfig.StorageCenterEnabled)));
                }
                if(storageCenterConfig.HighConcurrencyEnabled.HasValue())
                {
                    scCommands.Add(x => x.SetIsHighConcurrencyEnabled(bool.Parse(storageCenterConfig.HighConcurrencyEnabled)));
                }
                if(storageCenterConfig.PathSelection.HasValue())
                {
                    scCommands.Add(x => x.SetPathSelection(storageCenterConfig.PathSelection));
                }
                if(storageCenterConfig.PathSelectionParams.HasValue())
                {
                    scCommands.Add(x => x.SetPathSelectionParams(storageCenterConfig.PathSelectionParams));
                }
                if(storageCenterConfig.MeldaRixUrl.HasValue())
                {
                    scCommands.Add(x => x.SetMeldaRixUrl(storageCenterConfig.MeldaRixUrl));
                }
                if(storageCenterConfig.ZoneID.HasValue())
                {
                    scCommands.Add(x => x.SetZoneId(storageCenterConfig.ZoneID));
                }
                // The stored TempData2, and below it the stored StorageTempData, are passed to
                // FromAesToDPAPI together with the new AES-form values.
                if (storageCenterConfig.TempData2.HasValue())
                {
                    scCommands.Add(x => x.SetTempData2(storageCenterConfig.TempData2.FromAesToDPAPI(_productOptions.StorageCenter.Value.TempData2)));
                }
                // StorageProvider, StorageUserName and StorageTempData are tested with
                // string.IsNullOrEmpty rather than HasValue.
                if(!string.IsNullOrEmpty(storageCenterConfig.StorageProvider))
                {
                    scCommands.Add(x => x.SetStorageProvider(storageCenterConfig.StorageProvider));
                }
                if(!string.IsNullOrEmpty(storageCenterConfig.StorageUserName))
                {
                    scCommands.Add(x => x.SetStorageUserName(storageCenterConfig.StorageUserName));
                }
                if(!string.IsNullOrEmpty(storageCenterConfig.StorageTempData))
                {
                    scCommands.Add(x => x.SetStorageTempData(storageCenterConfig.StorageTempData.FromAesToDPAPI(_productOptions.StorageCenter.Value.StorageTempData)));
                }

                if(scCommands.Any())
                {
                    var scCallResult = _productOptions.StorageCenter.TryUpdate(scCommands.ToArray());
                    if(!scCallResult && scCallResult.Exception != null)
                    {
                        throw scCallResult.Exception;
                    }
                }

                // The Wopi edit and preview flags are batched into one update, which is skipped
                // when neither flag is supplied.
                var wopiCommands = new List<Func<WopiServerOptions, CallResult>>();
                if(storageCenterConfig.OnPremEditingEnabled.HasValue())
                {
                    wopiCommands.Add(x => x.SetIsEditingEnabled(bool.Parse(storageCenterConfig.OnPremEditingEnabled)));
                }
                if(storageCenterConfig.OnPremPreviewEnabled.HasValue())
                {
                    wopiCommands.Add(x => x.SetIsPreviewEnabled(bool.Parse(storageCenterConfig.OnPremPreviewEnabled)));
                }

                if(wopiCommands.Any())
                {
                    var wopiCallResult = _productOptions.WopiServer.TryUpdate(wopiCommands.ToArray());
                    if (!wopiCallResult && wopiCallResult.Exception != null)
                    {
                        throw wopiCallResult.Exception;
                    }
                }

                // The network share and SharePoint enabled flags are each written in their own
                // update, so an exception from the first stops the second.
                if (storageCenterConfig.CIFSEnabled.HasValue())
                {
                    var nsCallResult = _productOptions.NetworkShareConnector.TryUpdate(x => x.SetIsEnabled(bool.Parse(storageCenterConfig.CIFSEnabled)));
                    if (!nsCallResult && nsCallResult.Exception != null)
                    {
                        throw nsCallResult.Exception;
                    }
                }

                if (storageCenterConfig.SPEnabled.HasValue())
                {
                    var spCallResult = _productOptions.SharePointConnector.TryUpdate(x => x.SetIsEnabled(bool.Parse(storageCenterConfig.SPEnabled)));
                    if (!spCallResult && spCallResult.Exception != null)
                    {
                        throw spCallResult.Exception;
                    }
                }

                // The antivirus section is updated without a presence check: the URL and the
                // parsed AVEnabled are applied on every call, so callers must send AVEnabled as
                // boolean text; bool.Parse throws ArgumentNullException for null and
                // FormatException for other text.
                var avCallResult = _productOptions.AntivirusScanTask.TryUpdate(x => x.SetIcapRespModUrl(storageCenterConfig.ICAPAVURL),
                                                                            x => x.SetIsEnabled(bool.Parse(storageCenterConfig.AVEnabled)));
                if(!avCallResult && avCallResult.Exception != null)
                {
                    throw avCallResult.Exception;
                }

                // The DLP ICAP URL and enabled flag follow the same unconditional pattern as the
                // antivirus section and are written last.
                var dlpCallResult = _productOptions.DlpScanTask.TryUpdate(x => x.SetIcapReqModUrl(storageCenterConfig.ICAPURL),
                                                                            x => x.SetIsEnabled(bool.Parse(storageCenterConfig.DLPEnabled)));
                if (!dlpCallResult && dlpCallResult.Exception != null)
                {
                    throw dlpCallResult.Exception;
                }

                _logger.LogDebug("SetSCConfigValuesInRegistry Writing Setting value succeeded");
                return true;
            }
        }

        /// <summary>
        /// Replaces the whole StorageCenterInfo map with the list entries whose key and value pass
        /// HasValue; duplicate keys make ToDictionary throw ArgumentException inside the update,
        /// and a null list returns false.
        /// </summary>
        public bool SetStorageCentersInRegistry(List<StorageCenterInfo> storageCenters)
        {
            if (storageCenters == null)
            {
                return false;
            }

            return _productOptions.StorageCenter.TryUpdate(o =>
            {
                o.StorageCenterInfo = storageCenters
                    .Where(x => x.storageCenterInfo.Key.HasValue() && x.storageCenterInfo.Value.HasValue())
                    .ToDictionary(x => x.storageCenterInfo.Key, x => x.storageCenterInfo.Value);
            });
        }


        /// <summary>
        /// Adds or overwrites one storage center entry; an entry whose key or value fails HasValue
        /// is skipped and success is returned.
        /// </summary>
        public bool SetStorageCenterInfoInRegistry(StorageCenterInfo storageCenter)
        {
            if (storageCenter == null)
            {
                return false;
            }


            var result = CallResult.Success();
            if (storageCenter.storageCenterInfo.Key.HasValue())
            {
                if (storageCenter.storageCenterInfo.Value.HasValue())
                {
                    result = _productOptions.StorageCenter.TryUpdate(o =>
                    {
                        o.StorageCenterInfo[storageCenter.storageCenterInfo.Key] = storageCenter.storageCenterInfo.Value;
                    });
                }
            }

            return result;
        }

        public List<StorageCenterInfo> GetStorageCentersFromRegistry()
        {
            // Returns a new list built from the current map; changing it does not change the
            // stored options.
            return _productOptions.StorageCenter.Value.StorageCenterInfo.Select(sub => new StorageCenterInfo(sub.Key, sub.Value)).ToList();
        }

        public StorageCenterInfo GetStorageCenterFromRegistry(string keyName)
        {
            // Absent keys yield null; a null keyName throws from TryGetValue.
            if (!_productOptions.StorageCenter.Value.StorageCenterInfo.TryGetValue(keyName, out var value))
            {
                return null;
            }
            
            return new StorageCenterInfo(keyName, value);
        }

        public bool DeleteStorageCenterFromRegistry(string keyName)
        {
            return DeleteItemFromInfo(x => x.StorageCenterInfo, keyName);
        }

        /// <summary>
        /// Shared by the four delete methods. The accessor picks which map of StorageCenterOptions
        /// to use: it is applied once to the current Value to test for the key, and again to the
        /// object inside the update. A null key returns false, and a missing key returns success
        /// without writing, so deleting an absent entry converts to true.
        /// </summary>
        private bool DeleteItemFromInfo(Func<StorageCenterOptions, Dictionary<string, string>> infoDict, string key)
        {
            if (key == null)
            {
                return false;
            }

            var result = CallResult.Success();
            if(infoDict(_productOptions.StorageCenter.Value).ContainsKey(key))
            {
                result = _productOptions.StorageCenter.TryUpdate(o => infoDict(o).Remove(key));
            }
            
            return result;
        }

        /// <summary>
        /// Applies each non-null part of the combined config in a fixed order and stops at the
        /// first false, leaving the parts already applied in place. Exceptions from the called
        /// setters are not caught here, so, for example, a FormatException from
        /// SetSCConfigValuesInRegistry escapes this method.
        /// </summary>
        public bool SetAllConfigInRegistry(StorageZoneConfig szConfig)
        {
            if(szConfig == null)
            {
                _logger.LogError("SetAllConfigInRegistry - szConfig is null");
                return false;
            }

            var result = true;

            if(szConfig.ZoneConfig != null)
            {
                result = SetSCConfigValuesInRegistry(szConfig.ZoneConfig);
            }

            if(result && szConfig.storageCenters != null)
            {
                result = SetStorageCentersInRegistry(szConfig.storageCenters);
            }
            if (result && szConfig.queueSDKServers != null)
            {
                result = SetQueueServersInRegistry(szConfig.queueSDKServers);
            }
            if (result && szConfig.SCCIFSConfig != null)
            {
                result = SetCifsConfigUsingOptions(szConfig.SCCIFSConfig);
            }
            if (result && szConfig.SCSharePointConfig != null)
            {
                result = SetSharePointConfigValuesInRegistry(szConfig.SCSharePointConfig);
            }
            if (result && szConfig.connectorsConfig != null)
            {
                result = SetConnectorsConfigValuesInRegistry(szConfig.connectorsConfig);
            }
            // cifsConfig runs after SCCIFSConfig through the same setter, so when both are
            // present, the non-empty fields of cifsConfig overwrite those written from
            // SCCIFSConfig.
            if (result && szConfig.cifsConfig != null)
            {
                result = SetCifsConfigUsingOptions(szConfig.cifsConfig);
            }
            // sharepointConfig likewise runs after SCSharePointConfig, and its non-empty fields
            // win.
            if (result && szConfig.sharepointConfig != null)
            {
                result = SetSharePointConfigValuesInRegistry(szConfig.sharepointConfig);
            }
            if (result && szConfig.cifsConnectors != null)
            {
                result = SetCifsConnectorsInfoInRegistry(szConfig.cifsConnectors);
            }
            if (result && szConfig.sharepointConnectors != null)
            {
                result = SetSharePointConnectorsInfoInRegistry(szConfig.sharepointConnectors);
            }
            if (result && szConfig.cloudStorageUploaderConfig != null)
            {
                result = SetCloudStorageUploaderServiceConfigValuesInRegistry(szConfig.cloudStorageUploaderConfig);
            }
            // The previews config is handed to the WopiServer section's UpdateFrom, and that
            // result is assigned to the bool result that the method returns.
            if (result && szConfig.onpremPreviewsConfig != null)
            {
                result = _productOptions.WopiServer.UpdateFrom(szConfig.onpremPreviewsConfig);
            }

            return result;
        }

        /// <summary>
        /// Converts one platform-protected Base64 value into AES text with the given passphrase.
        /// Empty input, an empty passphrase, or any exception (logged as a warning naming
        /// valueName) all yield string.Empty, so one bad field cannot fail the caller.
        /// </summary>
        private string ReencryptProtectedDataToAes(string encryptedValue, string passphrase, string valueName)
        {
            try
            {
                if (string.IsNullOrEmpty(encryptedValue))
                {
                    return string.Empty;
                }

                var unprotected = _platformEncryptionWrapper.UnprotectBase64(encryptedValue);

                if (!string.IsNullOrEmpty(passphrase))
                {
                    return _onPremiseWrapper.EncryptKeyAES(unprotected, passphrase, true);
                }
            }
            catch (Exception exc)
            {
                _logger.LogWarning(exc, "ReencryptProtectedDataToAes Could not get value for " + valueName);
            }
            return string.Empty;
        }
    }
}

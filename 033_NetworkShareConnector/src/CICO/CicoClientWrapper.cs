/*
 * Bridges the connector's check-out and check-in operations to the CICO host WCF service. Each
 * operation gets a fresh client from the factory and wraps its payload with
 * PrepareAuthenticatedRequest, which timestamps it, serializes it to JSON and encrypts it with the
 * zone secret. It then calls the service, maps the response Data to LockedFileInfo through
 * AutoMapper, and releases the channel with CloseClient. Lock, unlock and folder release use an
 * impersonation-enabled client inside _authService.RunImpersonated, while the other calls use a
 * plain client. The explicit ICicoApiClient members expose the synchronous methods as tasks so
 * CicoService can consume them.
 */
using AutoMapper;
using CICOHostLibrary.Model;
using Microsoft.Extensions.Logging;
using NetworkShareConnector.Mappers;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading.Tasks;
using LockedFileInfo = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico.LockedFileInfo;

namespace NetworkShareConnector.CICO
{
    public class CicoClientWrapper : ICicoClient, ICicoApiClient
    {
        private readonly ICICOHostServiceClientFactory _cicoHostServiceClientFactory;
        private readonly IAuthService _authService;
        private readonly IEncryptionService _encryptionService;
        private readonly ILogger<CicoClientWrapper> _logger;
        /// <summary>
        /// Built once per instance from CicoModelMapper. It converts the service-side locked-file
        /// data into the business-logic LockedFileInfo alias.
        /// </summary>
        private readonly IMapper _mapper = CicoModelMapper.GetMapper();

        /// <summary>
        /// Wires the default factory, auth service, encryption service and loggers, then delegates
        /// to the injecting constructor.
        /// </summary>
        public CicoClientWrapper() : this(new CICOHostServiceClientFactory(), new AuthService(), new EncryptionService(new SzcLogger<EncryptionService>()), new SzcLogger<CicoClientWrapper>()) { }

        /// <summary>
        /// 024's CicoService over this WCF client (CicoService takes the task-shaped ICicoApiClient).
        /// </summary>
        public static CicoService CreateCicoService() => new CicoService(new CicoClientWrapper(), new CicoUtility(), new SzcLogger<CicoService>());

        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException.
        /// </summary>
        public CicoClientWrapper(ICICOHostServiceClientFactory cicoHostServiceClientFactory, IAuthService authService, IEncryptionService encryptionService, ILogger<CicoClientWrapper> logger)
        {
            _cicoHostServiceClientFactory = cicoHostServiceClientFactory ?? throw new ArgumentNullException(nameof(cicoHostServiceClientFactory));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Unlike the lookup methods, a missing client throws CicoClientException here. A null
        /// response or Success false both yield false. The client is closed in finally whether the
        /// call returns or throws.
        /// </summary>
        public async Task<bool> IsAliveAsync()
        {
            var client = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: false);
            if (client == null)
            {
                throw new CicoClientException("Cico client object creation failed");
            }
            try
            {
                var response = await client.IsAliveAsync(PrepareAuthenticatedRequest(new CICORequestsPayload()));
                return response?.Success ?? false;
            }
            finally
            {
                CloseClient(client);
            }
        }

        /// <summary>
        /// Sends FilePath and Owner from requestedFile over a non-impersonating client. Success
        /// returns true; otherwise the service's ErrorMessage becomes a CicoClientException, so
        /// this method never returns false.
        /// </summary>
        public async Task<bool> UnlockFileWithServiceAccountAsync(RequestedFile requestedFile)
        {
            var client = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: false);
            if (client == null)
            {
                throw new CicoClientException("Cico client object creation failed");
            }
            var cicoRequest = PrepareAuthenticatedRequest(new CICORequestsPayload()
            {
                FilePath = requestedFile.FilePath,
                Owner = requestedFile.Owner
            });
            var response = await client.UnlockFileWithServiceAccountAsync(cicoRequest);
            if (response.Success)
            {
                return true;
            }
            throw new CicoClientException(response.ErrorMessage);
        }

        /// <summary>
        /// Returns null in three cases: no client could be built, the response has Success false,
        /// or the endpoint is unreachable (EndpointNotFoundException). Any other exception
        /// propagates after the client is closed.
        /// </summary>
        public LockedFileInfo GetLockedFileInfo(string filePath)
        {
            var client = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: false);
            if (client == null)
            {
                _logger.LogWarning("GetLockedFileInfo failed. Unable to create cico client object");
                return null;
            }

            _logger.LogDebug("GetLockedFileInfo: called for the FilePath" + filePath);
            var cicoRequest = PrepareAuthenticatedRequest(new CICORequestsPayload()
            {
                FilePath = filePath,
            });

            try
            {
                var response = client.GetLockedFileInfo(cicoRequest);
                if (response.Success)
                {
                    _logger.LogDebug($"GetLockedFileInfo - FilePath: {filePath} , Success: {response.Success} , Data: {response.Data}");
                    return _mapper.Map<LockedFileInfo>(response.Data);
                }
                _logger.LogInformation("GetLockedFileInfo: No LockedFileInfo found for the FilePath" + filePath);
                return null;
            }
            catch (EndpointNotFoundException enf)
            {
                _logger.LogError(enf, "Cico service is not running");
                return null;
            }
            finally
            {
                CloseClient(client);
            }
        }

        /// <summary>
        /// A missing client throws CicoClientException with the ErrCicoServiceNotRunning resource
        /// text. A failed response is logged and rethrown as CicoClientException carrying the
        /// service's message, so success is the only path that returns, yielding the mapped
        /// LockedFileInfo.
        /// </summary>
        public LockedFileInfo LockFile(string filePath, string sfUserId, bool temporaryOperation, string oldFilePath)
        {
            var cicoClient = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: true);
            if (cicoClient == null)
            {
                throw new CicoClientException(AppResources.ErrCicoServiceNotRunning);
            }

            var cicoRequest = PrepareAuthenticatedRequest(new CICORequestsPayload()
            {
                FilePath = filePath,
                SFUserId = sfUserId,
                TemporaryOperation = temporaryOperation,
                OldFilePath = oldFilePath
            });
            // The client is closed in the lambda's own finally, so closing happens within the same
            // RunImpersonated call as the request, even when LockFile throws.
            var response = _authService.RunImpersonated(() => { try { return cicoClient.LockFile(cicoRequest); } finally { CloseClient(cicoClient); } });
            _logger.LogDebug($"LockFile: Returned Response Success: {response.Success}");


            if (response.Success) //Return the lockedfileInfo object if Response Success is true.
            {
                return _mapper.Map<LockedFileInfo>(response.Data);
            }
            //If response has error, throw cico exception 
            _logger.LogError("LockFile: failed with Error:" + response.ErrorMessage + " for filePath:" + filePath);
            throw new CicoClientException(response.ErrorMessage);
        }

        /// <summary>
        /// Follows the same flow as LockFile: an impersonated call, closing inside the lambda, true
        /// on success, and otherwise a CicoClientException carrying ErrorMessage. It never returns
        /// false.
        /// </summary>
        public bool UnlockFile(string filePath, bool temporaryOperation)
        {
            var cicoClient = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: true);
            if (cicoClient == null)
            {
                throw new CicoClientException(AppResources.ErrCicoServiceNotRunning);
            }

            var cicoRequest = PrepareAuthenticatedRequest(new CICORequestsPayload()
            {
                FilePath = filePath,
                TemporaryOperation = temporaryOperation
            });

            var response = _authService.RunImpersonated(() => { try { return cicoClient.UnlockFile(cicoRequest); } finally { CloseClient(cicoClient); } });
            _logger.LogDebug($"UnlockFile: Returned Response Success: {response.Success}");

            if (response.Success)
            {
                return true;
            }
            //If response has error, throw cico exception 
            _logger.LogError("UnlockFile: failed with Error:" + response.ErrorMessage + " for filePath:" + filePath);
            throw new CicoClientException(response.ErrorMessage);
        }

        /// <summary>
        /// On success, returns the service's entries keyed as received, with each value mapped to
        /// LockedFileInfo. Null means no client or an unreachable endpoint. A failed response
        /// instead throws ODataException with BadRequest, which the EndpointNotFoundException catch
        /// does not intercept.
        /// </summary>
        public Dictionary<string, LockedFileInfo> ReleaseLocksForFolderOps(string folderPath)
        {
            var cicoClient = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: true);
            if (cicoClient == null)
            {
                _logger.LogWarning("ReleaseLocksForFolderOps failed. Unable to create cico client object");
                return null; //if cicoClient could not be created return null
            }
            _logger.LogDebug("ReleaseLocksForFolderOps - Enter. folderPath:" + folderPath);
            var cicoRequest = PrepareAuthenticatedRequest(new CICORequestsPayload()
            {
                ParentPath = folderPath
            });

            try
            {
                // Unlike LockFile and UnlockFile, the lambda does not close the client; the outer
                // finally closes it after the impersonated call returns or throws.
                var response = _authService.RunImpersonated(() => cicoClient.ReleaseLocksForFolderOps(cicoRequest));
                _logger.LogDebug($"ReleaseLocksForFolderOps - Returned Response Success: {response.Success}");

                if (response.Success)
                {
                    return response.Data.ToDictionary(x => x.Key, x => _mapper.Map<LockedFileInfo>(x.Value));
                }
                else
                {
                    //Cico has failed to release the locks for all the files. We need to send error to the Connector to identify which process locked the file.
                    if (response.ciCoStatusCode == CICOStatusCode.LockedByDifferentUser)
                    {
                        // The LockedByDifferentUser status is reported with the
                        // AppResources.LockedByDifferentUser text. Every other failure code passes
                        // the service's ErrorMessage through, with the same BadRequest status.
                        throw new ODataException(HttpStatusCode.BadRequest, AppResources.LockedByDifferentUser);
                    }
                    throw new ODataException(HttpStatusCode.BadRequest, response.ErrorMessage);
                }
            }
            catch (EndpointNotFoundException)
            {
                _logger.LogWarning("ReleaseLocksForFolderOps - Cico service is not running");
                return null;
            }
            finally
            {
                CloseClient(cicoClient);
            }
        }

        /// <summary>
        /// A non-impersonated lookup of the checked-out files under parentFolderPath. Success false
        /// throws CicoClientException, which leaves the method because only
        /// EndpointNotFoundException is caught and turned into null.
        /// </summary>
        public Dictionary<string, LockedFileInfo> GetCheckedOutFiles(string parentFolderPath)
        {
            var client = _cicoHostServiceClientFactory.GetCicoServiceClient(allowImpersonation: false);
            if (client == null)
            {
                _logger.LogWarning("GetCheckedOutFiles failed. Unable to create cico client object");
                return null;
            }
            _logger.LogDebug("GetCheckedOutFiles: called for ParentFolderPath:" + parentFolderPath);

            var cicoRequest = PrepareAuthenticatedRequest(new CICORequestsPayload()
            {
                ParentPath = parentFolderPath
            });

            try
            {
                var response = client.GetCheckedOutFiles(cicoRequest);
                _logger.LogDebug($"GetCheckedOutFiles: Returned Response Success: {response.Success}");

                if (response.Success)
                {
                    // ToDictionary keeps the service's keys as they are, so a duplicate key in
                    // response.Data would raise ArgumentException.
                    return response.Data.ToDictionary(x => x.Key, x => _mapper.Map<LockedFileInfo>(x.Value));
                }
                throw new CicoClientException(response.ErrorMessage);
            }
            catch (EndpointNotFoundException)
            {
                _logger.LogWarning("GetCheckedOutFiles - Cico service is not running");
                return null;
            }
            finally
            {
                CloseClient(client);
            }
        }

        /// <summary>
        /// Takes object so any client can be passed; a value that is not an ICommunicationObject is
        /// ignored. A Faulted channel is aborted rather than closed, and a CommunicationException
        /// or TimeoutException during Close falls back to Abort, so cleanup does not raise those
        /// exceptions from a finally block.
        /// </summary>
        private static void CloseClient(object client)
        {
            if (client is ICommunicationObject channel)
            {
                try
                {
                    if (channel.State == CommunicationState.Faulted) channel.Abort(); else channel.Close();
                }
                catch (CommunicationException) { channel.Abort(); }
                catch (TimeoutException) { channel.Abort(); }
            }
        }

        /// <summary>
        /// These explicit interface members run the synchronous method on the caller's thread and
        /// wrap the result with Task.FromResult. An exception from the wrapped method is therefore
        /// thrown directly by the call, not stored in the returned task.
        /// </summary>
        Task<LockedFileInfo> ICicoApiClient.GetLockedFileInfo(string filePath) => Task.FromResult(GetLockedFileInfo(filePath));

        Task<LockedFileInfo> ICicoApiClient.LockFile(string filePath, string sfUserId, bool temporaryOperation, string oldFilePath) =>
            Task.FromResult(LockFile(filePath, sfUserId, temporaryOperation, oldFilePath));

        Task<bool> ICicoApiClient.UnlockFile(string filePath, bool temporaryOperation) => Task.FromResult(UnlockFile(filePath, temporaryOperation));

        Task<Dictionary<string, LockedFileInfo>> ICicoApiClient.ReleaseLocksForFolderOps(string folderPath) => Task.FromResult(ReleaseLocksForFolderOps(folderPath));

        Task<Dictionary<string, LockedFileInfo>> ICicoApiClient.GetCheckedOutFiles(string parentFolderPath) => Task.FromResult(GetCheckedOutFiles(parentFolderPath));

        /// <summary>
        /// Every request carries its whole payload in EncryptedData. The caller's payload object is
        /// changed by the TimeStamp assignment before it is serialized.
        /// </summary>
        private Request PrepareAuthenticatedRequest(CICORequestsPayload payload)
        {
            var cicoRequest = new Request();

            // Set before serialization so the current UTC time is part of the encrypted JSON.
            payload.TimeStamp = DateTime.UtcNow;
            var ecKey = OnPremise.GetZoneSecret();
            // The JSON is encrypted with the key from OnPremise.GetZoneSecret through the injected
            // encryption service.
            cicoRequest.EncryptedData = _encryptionService.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(payload), ecKey);
            cicoRequest.AuthTag = Array.Empty<byte>();
            cicoRequest.InitVector = Array.Empty<byte>();
            return cicoRequest;
        }
    }
}

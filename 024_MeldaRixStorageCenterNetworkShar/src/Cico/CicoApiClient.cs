/*
 * Client for the check-in/check-out lock service. Each public method rereads the service endpoint,
 * takes a named HttpClient and wraps a CicoRequestsPayload, stamped with the current UTC time,
 * into an encrypted Request. It then POSTs that Request as JSON to a fixed path and reads back a
 * Response<T>. Success is decided from the Success flag in the response body, not from the HTTP
 * status code. Lock, unlock and folder-release calls send the POST through
 * _authService.RunImpersonated, while the status and query calls post directly. Lock data comes
 * back as service-model LockedFileInfo values and is mapped into this namespace's LockedFileInfo;
 * on failure some methods throw CicoClientException and others log and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models.Enums;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Exceptions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.Web.Shared.Authentication;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class CicoApiClient : ICicoApiClient
{
    /// <summary>
    /// Service state whose Endpoint gives the base URL; GetCicoHost calls Reload on it before each
    /// read, so every request uses the value stored at that moment.
    /// </summary>
    private readonly IWritableOptions<CicoServiceState> _state;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOnPremiseWrapper _onPremise;
    private readonly IAuthService _authService;
    private readonly IEncryptionService _encryptionService;
    private readonly ILogger<CicoApiClient> _logger;
    private readonly IMapper _mapper;
    
    /// <summary>
    /// Paths appended to the host from GetCicoHost; each starts with a slash, which is why the
    /// host's trailing slash is trimmed there.
    /// </summary>
    private const string IsAliveEndpoint = "/cico/IsAlive";
    private const string UnlockFileWithServiceAccountEndpoint = "/cico/UnlockFileWithServiceAccount";
    private const string GetLockedFileInfoEndpoint = "/cico/GetLockedFileInfo";
    private const string LockFileEndpoint = "/cico/LockFile";
    private const string UnlockFileEndpoint = "/cico/UnlockFile";
    private const string ReleaseLocksForFolderOpsEndpoint = "/cico/ReleaseLocksForFolderOps";
    private const string GetCheckedOutFilesEndpoint = "/cico/GetCheckedOutFiles";
    
    public CicoApiClient(
        IWritableOptions<CicoServiceState> state,
        IHttpClientFactory httpClientFactory,
        IOnPremiseWrapper onPremise,
        IAuthService authService,
        IEncryptionService encryptionService,
        ILogger<CicoApiClient> logger)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _onPremise = onPremise ?? throw new ArgumentNullException(nameof(onPremise));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The mapper comes from the static SFClientModelMapper.GetMapper() rather than from the
        // container, so this class does not use the AutoMapper registration made in
        // ServiceCollectionExtensions.
        _mapper = SFClientModelMapper.GetMapper();
    }
    
    public async Task<bool> IsAliveAsync()
    {
        var cicoHost = GetCicoHost();
        var cicoLockClient = GetHttpClient();
        var url = $"{cicoHost}{IsAliveEndpoint}";
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload{ TimeStamp = DateTime.UtcNow });
        // There is no try here, so a connection failure surfaces as an exception from PostAsync
        // rather than as false.
        var response = await cicoLockClient.PostAsync(url, JsonContent.Create(request));
        var payload = await response.Content.ReadFromJsonAsync<Response<bool>>();

        // False only when the body deserializes to null or reports Success as false.
        return payload?.Success ?? false;
    }
    
    /// <inheritdoc/>
    public async Task<bool> UnlockFileWithServiceAccountAsync(RequestedFile requestedFile)
    {
        var cicoHost = GetCicoHost();
        var cicoClient = GetHttpClient();
        var url = $"{cicoHost}{UnlockFileWithServiceAccountEndpoint}";
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload
        {
            TimeStamp = DateTime.UtcNow,
            FilePath = requestedFile.FilePath,
            Owner = requestedFile.Owner
        });
        
        
        
        var response = await cicoClient.PostAsync(url, JsonContent.Create(request));
        var payload = await response.Content.ReadFromJsonAsync<Response<bool>>();

        // The method never returns false: an unsuccessful response becomes a CicoClientException
        // carrying the service's error message.
        if (payload.Success)
            return true;
        
        throw new CicoClientException(payload.ErrorMessage);
    }
    
    /// <inheritdoc/>
    public async Task<LockedFileInfo?> GetLockedFileInfo(string? filePath)
    {
        _logger.LogDebug("GetLockedFileInfo: called for the FilePath '" + filePath + "'");
         // The endpoint lookup and request encryption run before the try, so failures there
         // propagate to the caller instead of returning null.
         var cicoHost = GetCicoHost();
        var cicoClient = GetHttpClient();
        var url = $"{cicoHost}{GetLockedFileInfoEndpoint}";
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload
        {
            TimeStamp = DateTime.UtcNow,
            FilePath = filePath
        });
         try
         {
            var response = await cicoClient.PostAsync(url, JsonContent.Create(request));
            var payload = await response.Content.ReadFromJsonAsync<Response<LockedFileInfo>>();

            // An unsuccessful response and a failed call (the catch below) both yield null, so the
            // caller cannot tell "no lock info" from "service unreachable" by the result alone.
            if (payload.Success)
            {
                _logger.LogDebug($"GetLockedFileInfo" +
                                 $" - FilePath: {filePath} , Success: {payload.Success} , Data: {payload.Data}");
                // Maps the service-model LockedFileInfo in Data into this namespace's
                // LockedFileInfo.
                return _mapper.Map<LockedFileInfo>(payload.Data);
            }

            _logger.LogInformation("GetLockedFileInfo: No LockedFileInfo found for the FilePath '" + filePath + "'");
            return null;
         }
         catch (Exception e)
         {
             _logger.LogError(e,"Cico service is not running"); 
             return null;
         }
         
    }
    
    /// <inheritdoc/>
    /// <exception cref="CicoClientException"/>
    public async Task<LockedFileInfo> LockFile(string filePath, string? sfUserId, bool temporaryOperation, string? oldFilePath)
    {
        var cicoHost = GetCicoHost();
        var cicoClient = GetHttpClient();
        var url = $"{cicoHost}{LockFileEndpoint}";
        // sfUserId and oldFilePath may be null and are passed through as given, as is the
        // temporaryOperation flag.
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload
        {
            TimeStamp = DateTime.UtcNow,
            FilePath = filePath,
            SFUserId = sfUserId,
            TemporaryOperation = temporaryOperation,
            OldFilePath = oldFilePath
        });

        // Only the POST and the JSON wrapping of the outer Request run inside RunImpersonated; the
        // inner payload was already encrypted above.
        var response = await _authService.RunImpersonated(()=> cicoClient.PostAsync(url, JsonContent.Create(request)));

        var payload = await response.Content.ReadFromJsonAsync<Response<LockedFileInfo>>();
        _logger.LogDebug($"LockFile: Returned Response Success: {payload.Success}");
        if (payload.Success)
        {
            return _mapper.Map<LockedFileInfo>(payload.Data);
        }

        // Exceptions from the POST itself are not caught in this method and reach the caller
        // unchanged; only an unsuccessful body is logged and turned into CicoClientException.
        _logger.LogError("LockFile: failed with Error:" +payload.ErrorMessage + " for filePath:" + filePath);
        throw new CicoClientException(payload.ErrorMessage);
    }
    
    /// <inheritdoc/>
    /// <exception cref="CicoClientException"/>
    public async Task<bool> UnlockFile(string filePath, bool temporaryOperation)
    {
        var cicoHost = GetCicoHost();
        var cicoClient = GetHttpClient();
        var url = $"{cicoHost}{UnlockFileEndpoint}";
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload
        {
            TimeStamp = DateTime.UtcNow,
            FilePath = filePath,
            TemporaryOperation = temporaryOperation
        });

        // Same impersonated POST as LockFile. The bool result is only ever true, because failure
        // is reported by the exception below.
        var response = await _authService.RunImpersonated(()=> cicoClient.PostAsync(url, JsonContent.Create(request)));
        
        var payload = await response.Content.ReadFromJsonAsync<Response<bool>>();
        _logger.LogDebug($"{nameof(UnlockFile)}: Returned Response Success: {payload.Success}");
        if (payload.Success)
        {
            return true;
        }
        _logger.LogError($"{nameof(UnlockFile)}: failed with Error:{payload.ErrorMessage} for filePath:{filePath}");
        throw new CicoClientException(payload.ErrorMessage);
    }
    
    /// <inheritdoc />
    public async Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath)
    {
        _logger.LogDebug("ReleaseLocksForFolderOps - Enter. folderPath:"+folderPath);
        var cicoHost = GetCicoHost();
        var cicoClient = GetHttpClient();
        var url = $"{cicoHost}{ReleaseLocksForFolderOpsEndpoint}";
        // The folder is sent as ParentPath, with FilePath left unset.
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload
        {
            TimeStamp = DateTime.UtcNow,
            ParentPath = folderPath,
        });
        // ODataExceptions thrown inside the try reach the caller; any other failure reaches the
        // caller as null.
        try
        {
            var response = await _authService.RunImpersonated(() =>
                cicoClient.PostAsync(url, JsonContent.Create(request)));

            var payload = await response.Content
                .ReadFromJsonAsync<Response<Dictionary<string, MeldaRix.StorageCenter.CheckInCheckOutService.Models.LockedFileInfo>>>();
            _logger.LogDebug($"ReleaseLocksForFolderOps - Returned Response Success: {payload.Success}");
            if (payload.Success)
            {
                // Keys are kept as the service returned them and each value is mapped to this
                // namespace's LockedFileInfo; the source is already a dictionary, so ToDictionary
                // cannot meet a duplicate key.
                return payload.Data.ToDictionary(x => x.Key,
                    x => _mapper.Map<MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico.LockedFileInfo>(x.Value));
            }

            // A lock held by another user gets the localized AppResources.LockedByDifferentUser
            // message; any other failure passes the service's ErrorMessage through. Both cases use
            // BadRequest.
            if (payload.CicoStatusCode == CicoStatusCode.FileAlreadyLockedByDifferentUser)
            {
                throw new ODataException(HttpStatusCode.BadRequest, AppResources.LockedByDifferentUser);
            }

            throw new ODataException(HttpStatusCode.BadRequest, payload.ErrorMessage);
        }
        catch (ODataException)
        {
            throw;
        }
        catch (Exception)
        {
            // Reached by transport errors and unreadable bodies alike; the warning text names the
            // service as not running whatever the cause.
            _logger.LogWarning("ReleaseLocksForFolderOps - Cico service is not running");
            return null;
        }
    }
    
    /// <inheritdoc />
    public async Task<Dictionary<string, LockedFileInfo>?> GetCheckedOutFiles(string parentFolderPath)
    {
        _logger.LogDebug("GetCheckedOutFiles: called for ParentFolderPath:"+parentFolderPath);
        var cicoHost = GetCicoHost();
        var cicoClient = GetHttpClient();
        var url = $"{cicoHost}{GetCheckedOutFilesEndpoint}";
        var request = PrepareAuthenticatedRequest(new CicoRequestsPayload
        {
            TimeStamp = DateTime.UtcNow,
            ParentPath = parentFolderPath,
        });

        try
        {
            var response = await cicoClient.PostAsync(url, JsonContent.Create(request));
            var payload = await response.Content
                .ReadFromJsonAsync<Response<Dictionary<string, MeldaRix.StorageCenter.CheckInCheckOutService.Models.LockedFileInfo>>>();
            _logger.LogDebug($"{nameof(GetCheckedOutFiles)}: Returned Response Success: {payload.Success}");
            if (payload.Success)
            {
                return payload.Data.ToDictionary(
                    x => x.Key,
                    x => _mapper.Map<MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico.LockedFileInfo>(x.Value)
                );
            }

            // This is thrown inside the try and caught by the catch below, so an unsuccessful
            // response also ends as null with the "not running" warning.
            throw new CicoClientException(payload.ErrorMessage);
        }
        catch (Exception)
        {
            _logger.LogWarning("GetCheckedOutFiles - Cico service is not running");
            return null;
        }
    }

    private string GetCicoHost()
    {
        _state.Reload();
        var cicoHost = _state.Value.Endpoint?.ToString().TrimEnd('/');
        _logger.LogInformation("Updated CICO host with the value: "+cicoHost);
        return cicoHost;
    }
    
    /// <summary>
    /// The name must match the AddHttpClient registration in ServiceCollectionExtensions, which
    /// sets the handler to use default credentials. The factory hands out a new HttpClient on each
    /// call.
    /// </summary>
    private HttpClient GetHttpClient()
    {
        return _httpClientFactory.CreateClient("CicoHttpClient");
    }
    
    /// <summary>
    /// Serializes the payload without indentation through SafeJsonConverter and encrypts that text
    /// with the zone secret, which is read from _onPremise on every call. Only EncryptedData
    /// carries content; AuthTag and InitVector are sent as empty arrays.
    /// </summary>
    private Request PrepareAuthenticatedRequest(CicoRequestsPayload payload)
    {
        var zoneSecret = _onPremise.GetZoneSecret();
        var request = new Request
        {
            EncryptedData = _encryptionService.Encrypt(SafeJsonConverter.Serialize(payload, Formatting.None), zoneSecret),
            AuthTag = [],
            InitVector = []
        };

        return request;
    }
}

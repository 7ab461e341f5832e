/*
 * Holds the storage center's options, which are bound and then checked by data annotations.
 * [Required] rejects null, and on strings it also rejects empty or whitespace text unless
 * AllowEmptyStrings = true. Most settings are init-only, but those kept in private backing fields
 * also have Set methods returning VoidCallResult, so code can change them after construction.
 * IsConfigured and IsPrimary derive from the ids and URLs, and the Get methods split delimited
 * strings into lists, caching the TLD list on first use.
 */
using System;
using System.Linq;
using MeldaRix.StorageCenter.Common.Extensions;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Primitives;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
	public class StorageCenterOptions : ComponentOptionsBase
	{
		#region ISSUE(auto-documented):Public Members
		
		/// <summary>
		/// [Required] never fails on a TimeSpan, because it is a value type; the default is nine
		/// minutes, parsed from "00:09:00".
		/// </summary>
		[Required]
		public TimeSpan PreflightMaxAge { get; init; } = TimeSpan.Parse("00:09:00");

		/// <summary>
		/// Null fails validation; SetQueueServiceUrl can replace the value later.
		/// </summary>
		[Required]
		public Uri QueueServiceUrl
		{
			get => _queueServiceUrl;
			init => _queueServiceUrl = value;
		}
	
		/// <summary>
		/// Starts as an empty string through its backing field, and that passes validation because
		/// empty strings are allowed.
		/// </summary>
		[Required(AllowEmptyStrings = true)]             
		public string ZoneId
		{
			get => _zoneId;
			init => _zoneId = value;
		}

		/// <summary>
		/// One of the two values IsConfigured checks; it starts as an empty string until binding or
		/// SetStorageCenterId replaces it.
		/// </summary>
		[Required(AllowEmptyStrings = true)]             
		public string StorageCenterId
		{                 
			get => _storageCenterId;
			init => _storageCenterId = value;
		}
		
		/// <summary>
		/// Source text for GetTrustedTLDsList, split on commas, semicolons or pipes; because it is
		/// init-only, the cached list built from it stays in step with it.
		/// </summary>
		[Required]
		public string TrustedTLDs { get; init; }   
		
		public bool IsMultiTenant
		{
			get => _isMultiTenant;
			init => _isMultiTenant = value;
		}

		/// <summary>
		/// Starts empty, so validation fails unless configuration supplies non-blank text, since
		/// this [Required] does not allow empty strings.
		/// </summary>
		[Required]
		public string StorageCenterUrl
		{
			get => _storageCenterUrl;
			init => _storageCenterUrl = value;
		}

		/// <summary>
		/// The init accessor goes through SetStorageLocation, so bound values get the same
		/// separator handling as later calls.
		/// </summary>
		[Required(AllowEmptyStrings = true)]
		public string StorageLocation
		{
			get => _storageLocation;
			init => SetStorageLocation(value);
		}

		/// <summary>
		/// Compared with ConfigServiceUrl by IsPrimary and checked by IsConfigured; starts empty.
		/// </summary>
		[Required(AllowEmptyStrings = true)]             
		public string PrimaryConfigServiceUrl                                
		{
			get => _primaryConfigServiceUrl;
			init => _primaryConfigServiceUrl = value;
		}

		/// <summary>
		/// Nullable, so an unset value (null) differs from an explicit false.
		/// </summary>
		public bool? IsPrimaryConfigServer
		{
			get => _isPrimaryConfigServer;
			init => _isPrimaryConfigServer = value;
		}

		[Required(AllowEmptyStrings = true)]
		public string TempData1
		{
			get => _tempData1;
			init => _tempData1 = value;
		}

		[Required(AllowEmptyStrings = true)]
		public string TempData2
		{
			get => _tempData2;
			init => _tempData2 = value;
		}

		/// <summary>
		/// Like StorageCenterUrl, its empty starting value fails validation until a non-blank one
		/// is bound.
		/// </summary>
		[Required]
		public string ConfigServiceUrl
		{
			get => _configServiceUrl;
			init => _configServiceUrl = value;
		}       

		public bool IsEnabled
		{
			get => _isEnabled;
			init => _isEnabled = value;
		}

		public bool IsHighConcurrencyEnabled
		{
			get => _isHighConcurrencyEnabled;
			init => _isHighConcurrencyEnabled = value;
		}                      

		/// <summary>
		/// PathSelection and PathSelectionParams have no initializer, so each fails validation when
		/// left unbound.
		/// </summary>
		[Required]
		public string PathSelection
		{
			get => _pathSelection;
			init => _pathSelection = value;
		}       
		
		[Required]
		public string PathSelectionParams
		{
			get => _pathSelectionParams;
			init => _pathSelectionParams = value;
		}       
		
		/// <summary>
		/// Starts empty, so GetDomainControllers can split it without a null check; an empty value
		/// yields an empty list.
		/// </summary>
		public string DomainControllers { get; init; } = string.Empty;
		
		public string MeldaRixUrl
		{
			get => _meldaRixUrl;
			init => _meldaRixUrl = value;
		}
		
		[Required(AllowEmptyStrings = true)]
		public string BannedDownloads { get; init; } = string.Empty;

		[Required(AllowEmptyStrings = true)]
		public string ObmUploadCopyDir { get; init; } = string.Empty;

		[Required(AllowEmptyStrings = true)]
		public string DebugUploadNotificationDir { get; init; } = string.Empty;

		public bool ValidateRequests { get; init; }

		public bool NSValidateRequests { get; init; }

		public bool QueueSDKRestricted { get; init; }

		/// <summary>
		/// Hosts a discovery url may name besides the resolved addresses, separated as the
		/// discovery url validator splits them.
		/// </summary>
		public string TrustedDiscoveryHosts
		{
			get => _trustedDiscoveryHosts;
			init => _trustedDiscoveryHosts = value;
		}

		public bool TrustDiscoveryProxyEgressPolicy
		{
			get => _trustDiscoveryProxyEgressPolicy;
			init => _trustDiscoveryProxyEgressPolicy = value;
		}

		/// <summary>
		/// Null becomes an empty string here, unlike the init accessor, which stores whatever it
		/// gets.
		/// </summary>
		public VoidCallResult SetTrustedDiscoveryHosts(string value) => (VoidCallResult)(_trustedDiscoveryHosts = value ?? string.Empty);

		public VoidCallResult SetTrustDiscoveryProxyEgressPolicy(bool value) => (VoidCallResult)(_trustDiscoveryProxyEgressPolicy = value);

		private string _trustedDiscoveryHosts = string.Empty;
		private bool _trustDiscoveryProxyEgressPolicy;

		[Required(AllowEmptyStrings = true)]
		public string DownloadBlockedIPs { get; init; } = string.Empty;
		
		/// <summary>
		/// No default; GetOriginClientIpRequestHeaderName trims it on each call, so padding in
		/// configuration is dropped from what callers get.
		/// </summary>
		[Required]
		public string OriginClientIpRequestHeaderName { get; init; }
		
		[Required]
		public string ClientHostIpRequestHeaderName { get; init; }
		
		[Required]
		public string DownloadBlockedLogAPI { get; init; }

		/// <summary>
		/// Starts empty, and for that value GetOverridableUploadEncParams returns a list holding
		/// one empty string, because its split keeps empty entries.
		/// </summary>
		[Required(AllowEmptyStrings = true)]
		public string OverridableUploadEncParams { get; init; } = string.Empty;       

		/// <summary>
		/// As with PreflightMaxAge, [Required] cannot fail on a TimeSpan, and with no default an
		/// unbound value is zero.
		/// </summary>
		[Required]
		public TimeSpan UrlTimeout { get; init; }
		
		[Required]
		public string MeldaRixDefaultUrl { get; init; }

		public bool IsPrivateZone { get; init; }

		public bool DeferredDisabled { get; init; }

		public bool UpdateCachedFileTimestamp { get; init; }

		public bool DisableEncryptUploadStreaming { get; init; }

		public bool DisableFlashUploadImprovements { get; init; }

		public bool AllowHttpDownloads { get; init; }

		public bool EnableEncryptUploadStreamingHashCheck { get; init; }

		public int MaxDownloadThreads { get; init; }

		public bool DisableUploadResume { get; init; }

		public bool DisableZeroLengthUploadAcknowledgment { get; init; }

		public TimeSpan DownloadTokenExpirationTime { get; init; }

		public bool DisableThumbnailRendering { get; init; }

		public bool UseAESEncryptionByDefault { get; init; }

		/// <summary>
		/// An enum value; SetStorageProvider parses text into it without regard to case.
		/// </summary>
		public StorageProviderType StorageProvider
		{
			get => _storageProvider;
			init => _storageProvider = value; 
		}

		public string StorageTempData
		{
			get => _storageTempData;
			init => _storageTempData = value;
		}

		public string StorageUserName 
		{
			get => _storageUserName;
			init => _storageUserName = value;
		}

		/// <summary>
		/// These four dictionaries have public setters and start empty, so they stay mutable after
		/// construction, unlike the init-only settings.
		/// </summary>
		public Dictionary<string, string> StorageCenterInfo { get; set; } = new();
		
		public Dictionary<string, string> CIFSInfo { get; set; } = new();
		
		public Dictionary<string, string> SharePointInfo { get; set; } = new();
		
		public Dictionary<string, string> QueueServerInfo { get; set; } = new();

		public DownloadLimits DownloadLimits { get; init; } = new();

		public HttpProxyConfiguration Proxy { get; init; } = new();

		public HealthCheckConfiguration HealthCheck { get; init; } = new();

		public SharedEncryptionConfiguration SharedEncryption { get; init; } = new();

		public bool IsFIPSOnlyModeEnabled { get; set; } 
		
		/// <summary>
		/// Left out of System.Text.Json output; true only when both StorageCenterId and
		/// PrimaryConfigServiceUrl pass HasValue.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		public bool IsConfigured => StorageCenterId.HasValue() && PrimaryConfigServiceUrl.HasValue();     

		[System.Text.Json.Serialization.JsonIgnore]
		public bool IsPrimary => IsConfigured && PrimaryConfigServiceUrl.Equals(ConfigServiceUrl);
		
		#endregion ISSUE(auto-documented):Public Members
		
		#region ISSUE(auto-documented):Setters
		
		/// <summary>
		/// Values that pass HasValue go through EnsureEndsWithDirectorySeparator; the rest are
		/// stored as given.
		/// </summary>
		public VoidCallResult SetStorageLocation(string storageLocation) => 
			(VoidCallResult)(_storageLocation = storageLocation.HasValue() ? storageLocation.EnsureEndsWithDirectorySeparator() : storageLocation);

		public VoidCallResult SetZoneId(string zoneId) => (VoidCallResult)(_zoneId = zoneId);

		public VoidCallResult SetStorageCenterId(string storageCenterId) => (VoidCallResult)(_storageCenterId = storageCenterId);

		public VoidCallResult SetPrimaryConfigServiceUrl(string primaryConfigServiceUrl) => (VoidCallResult)(_primaryConfigServiceUrl = primaryConfigServiceUrl);

		public VoidCallResult SetConfigServiceUrl(string configServiceUrl) => (VoidCallResult)(_configServiceUrl = configServiceUrl);

		public VoidCallResult SetIsPrimaryConfigServer(bool? value) => (VoidCallResult)(_isPrimaryConfigServer = value);

		public VoidCallResult SetTempData1(string value) => (VoidCallResult)(_tempData1 = value);

		public VoidCallResult SetTempData2(string value) => (VoidCallResult)(_tempData2 = value);

		public VoidCallResult SetIsEnabled(bool isStorageCenterEnabled) => (VoidCallResult)(_isEnabled = isStorageCenterEnabled);

		public VoidCallResult SetIsHighConcurrencyEnabled(bool isHighConcurrencyEnabled) => (VoidCallResult)(_isHighConcurrencyEnabled = isHighConcurrencyEnabled);

		public VoidCallResult SetPathSelection(string pathSelection) => (VoidCallResult)(_pathSelection = pathSelection);

		public VoidCallResult SetPathSelectionParams(string pathSelectionParams) => (VoidCallResult)(_pathSelectionParams = pathSelectionParams);

		public VoidCallResult SetMeldaRixUrl(string meldaRixUrl) => (VoidCallResult)(_meldaRixUrl = meldaRixUrl);

		/// <summary>
		/// Parses without regard to case, and Enum.TryParse also accepts numeric text such as "1".
		/// When parsing fails, the field keeps its old value and the cast result comes from the
		/// enum's default.
		/// </summary>
		public VoidCallResult SetStorageProvider(string type) => (VoidCallResult)(Enum.TryParse<StorageProviderType>(type, true, out var sp) ? _storageProvider = sp : default(StorageProviderType));

		public VoidCallResult SetStorageTempData(string data) => (VoidCallResult)(_storageTempData = data);

		public VoidCallResult SetStorageUserName(string username) => (VoidCallResult)(_storageUserName = username);

		public VoidCallResult SetIsMultitenant(bool isMultiTenant) => (VoidCallResult)(_isMultiTenant = isMultiTenant);

		public VoidCallResult SetQueueServiceUrl(Uri queueServiceUrl) => (VoidCallResult)(_queueServiceUrl = queueServiceUrl);
		
		public VoidCallResult SetStorageCenterUrl(string storageCenterUrl) => (VoidCallResult)(_storageCenterUrl = storageCenterUrl);
		#endregion ISSUE(auto-documented):Setters

		#region ISSUE(auto-documented):Getters

		/// <summary>
		/// Builds the list once through a Lazy and then returns that same instance, so a caller
		/// that changes the list changes what later calls see. Entries are lowercased, then
		/// trimmed, and empty ones stay: "Com; NET||org" gives "com", "net", "", "org".
		/// </summary>
		public System.Collections.Generic.List<string> GetTrustedTLDsList() 
		{
			if (_trustedTLDsList is null)
			{
				_trustedTLDsList = new Lazy<List<string>>(
					() => TrustedTLDs.Split(',', ';', '|')
						.Select(s => s.ToLowerInvariant().Trim())
						.ToList());
			}

			return _trustedTLDsList.Value;
		}

		/// <summary>
		/// Recomputed on each call; empty pieces are dropped before trimming, so "dc1, ;dc2" gives
		/// "dc1", "" and "dc2", while "dc1;;dc2" gives two entries.
		/// </summary>
		public System.Collections.Generic.List<string> GetDomainControllers() => DomainControllers.Split(new []{',', ';'}, StringSplitOptions.RemoveEmptyEntries)
			.Select(dc => dc.Trim())
			.ToList();

		public string GetOriginClientIpRequestHeaderName() => OriginClientIpRequestHeaderName.Trim();

		public string GetClientHostIpRequestHeaderName() => ClientHostIpRequestHeaderName.Trim();

		/// <summary>
		/// Splits on commas, semicolons or pipes, keeps empty entries, then trims: "a, b|" gives
		/// "a", "b" and "".
		/// </summary>
		public System.Collections.Generic.List<string> GetOverridableUploadEncParams() => OverridableUploadEncParams.Split(',',';','|')
			.Select(s => s.Trim())
			.ToList();
		#endregion ISSUE(auto-documented):Getters

		#region ISSUE(auto-documented):Private and Backing Members

		/// <summary>
		/// Backing fields shared by the init accessors and the Set methods, which is what lets a
		/// Set call change an init-only property later.
		/// </summary>
		private bool? _isPrimaryConfigServer;
		private bool _isEnabled;
		private bool _isHighConcurrencyEnabled;
		private string _pathSelection;
		private string _pathSelectionParams;
		private StorageProviderType _storageProvider;
		private string _storageTempData;
		private string _storageUserName;
		private bool _isMultiTenant;
		private Uri _queueServiceUrl;
		/// <summary>
		/// Created on the first GetTrustedTLDsList call and kept for the object's life.
		/// </summary>
		private Lazy<List<string>> _trustedTLDsList;
		/// <summary>
		/// These start as empty strings, so their properties read as empty, not null, when nothing
		/// binds them.
		/// </summary>
		private string _storageLocation = string.Empty;
		private string _zoneId = string.Empty;
		private string _storageCenterId = string.Empty;
		private string _primaryConfigServiceUrl = string.Empty;
		private string _configServiceUrl = string.Empty;
		private string _tempData1 = string.Empty;
		private string _tempData2 = string.Empty;
		private string _meldaRixUrl = string.Empty;
		private string _storageCenterUrl = string.Empty;
		
		#endregion ISSUE(auto-documented):Private and Backing Members
	}
}

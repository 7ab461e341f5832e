/*
 * Holds the WOPI options: preview and editing switches, the two server URIs, timing limits and
 * token checks. The URIs, switches, preview provider and approved addresses sit in backing fields,
 * so their Set methods can change them after construction; ModelMappers.UpdateFrom does this
 * through TryUpdate. The other settings are init-only.
 */
using System;
using System.ComponentModel.DataAnnotations;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
	public class WopiServerOptions : ComponentOptionsBase
	{
		#region ISSUE(auto-documented):Public Members
		
		public bool IsEditingEnabled       
		{
			get => _isEditingEnabled;
			init => _isEditingEnabled = value;
		}
		
		public bool IsPreviewEnabled
		{ 
			get => _isPreviewEnabled;
			init => _isPreviewEnabled = value;
		}

		
		public Uri ServerUri
		{
			get => _serverUri;
			init => _serverUri = value;
		}
		
		/// <summary>
		/// An empty value passes validation here, but a missing value (null) fails.
		/// </summary>
		[Required(AllowEmptyStrings = true)]
		public string WhitelistedSubdomains { get; init; }
		
		/// <summary>
		/// These integer limits have no defaults, so each reads zero when unbound.
		/// </summary>
		public int LockExpiryTimeInMinutes { get; init; }

		public int OfficeOnlineRequestExpiryTimeInMinutes { get; init; }
	
		/// <summary>
		/// Nullable, so an unset value differs from an explicit false.
		/// </summary>
		public bool? CoAuthEnabled { get; init; }
		
		public bool? DownloadFileFromSC { get; init; }

		public Uri OfficeOnlineServerUri
		{
			get => _officeOnlineServerUri;
			init => _officeOnlineServerUri = value;
		}
		
		public int UnlockDelayInSeconds { get; init; }

		public bool EnforceDateTimeForOOS { get; init; }

		public int SignatureTTLInMinutes
		{ get; init; }

		public int DownloadUrlTTLInMinutes { get; init; }
		
		public int AccessTokenTTLInMinutes { get; init; }
		
		public bool SignDownloadUrls { get; init; }

		/// <summary>
		/// The WOPI site's token checks; a setting left out enforces.
		/// </summary>
		public TokenTypeGateMode TokenTypeGateMode { get; init; } = TokenTypeGateMode.Enforce;

		/// <summary>
		/// Like TokenTypeGateMode, both binding modes start as Enforce when configuration leaves
		/// them out.
		/// </summary>
		public FileTokenBindingMode FileTokenBindingMode { get; init; } = FileTokenBindingMode.Enforce;

		public PartialTokenBindingMode PartialTokenBindingMode { get; init; } = PartialTokenBindingMode.Enforce;

		public int PartialAccessTokenMaxAgeMinutes { get; init; }

		/// <summary>
		/// The preview provider chosen with the discovery url (config service).
		/// </summary>
		public string PreviewProvider
		{
			get => _previewProvider;
			init => _previewProvider = value;
		}

		/// <summary>
		/// The addresses the discovery check approved for the discovery url (null when it was not validated).
		/// </summary>
		public string[] ApprovedDiscoveryAddresses
		{
			get => _approvedDiscoveryAddresses;
			init => _approvedDiscoveryAddresses = value;
		}
		#endregion ISSUE(auto-documented):Public Members

		#region ISSUE(auto-documented):Setters

		public VoidCallResult SetIsEditingEnabled(bool isEditingEnabled) => (VoidCallResult)(_isEditingEnabled = isEditingEnabled);

		public VoidCallResult SetIsPreviewEnabled(bool isPreviewEnabled) => (VoidCallResult)(_isPreviewEnabled = isPreviewEnabled);
		
		/// <summary>
		/// Accepts relative or absolute text. When Uri.TryCreate fails, as it does for null, the
		/// field keeps its old value and the result is cast from a null Uri.
		/// </summary>
		public VoidCallResult SetServerUri(string serverUri) =>
			Uri.TryCreate(serverUri, UriKind.RelativeOrAbsolute, out var value) switch
			{
				false => (VoidCallResult)(Uri)null,
				_ => (VoidCallResult)(_serverUri = value)
			};

		/// <summary>
		/// Follows the same rule as SetServerUri, for the Office Online Server URI.
		/// </summary>
		public VoidCallResult SetOfficeOnlineServerUri(string oosUri) =>
			Uri.TryCreate(oosUri, UriKind.RelativeOrAbsolute, out var value) switch
			{
				false => (VoidCallResult)(Uri)null,
				_ => (VoidCallResult)(_officeOnlineServerUri = value)
			};

		public VoidCallResult SetPreviewProvider(string previewProvider) => (VoidCallResult)(_previewProvider = previewProvider);

		/// <summary>
		/// Stores the array as given, null included; the cast result comes from whether it is null,
		/// not from the array itself.
		/// </summary>
		public VoidCallResult SetApprovedDiscoveryAddresses(string[] addresses) => (VoidCallResult)((_approvedDiscoveryAddresses = addresses) == null);
		#endregion ISSUE(auto-documented):Setters

		#region ISSUE(auto-documented):Private and Backing Members

		private bool _isEditingEnabled;
		private bool _isPreviewEnabled;
		private Uri _serverUri;
		private Uri _officeOnlineServerUri;
		private string _previewProvider;
		private string[] _approvedDiscoveryAddresses;
		#endregion ISSUE(auto-documented):Private and Backing Members
	}
}

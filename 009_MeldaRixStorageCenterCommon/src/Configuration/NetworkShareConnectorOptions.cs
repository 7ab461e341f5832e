using System;
using System.ComponentModel.DataAnnotations;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// Options for the file server connector. Init-only values can also be changed later through
    /// the Set methods.
    /// </summary>
    public class NetworkShareConnectorOptions : ComponentOptionsBase
    {
        #region Options backing members

        private bool _isEnabled;
        private bool _isReadEnabled;
        private bool _isWriteEnable;
        private string _tempData3;
        private string _defaultUrl;

        #endregion

        #region Options

        /// <summary>
        /// Gets or sets a value indicating whether SC handles requests from the File Server. Default is false.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            init { _isEnabled = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether read operations are allowed. Default is false.
        /// </summary>
        public bool IsReadEnabled
        {
            get { return _isReadEnabled; }
            init { _isReadEnabled = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether write operations are allowed. Default is false.
        /// </summary>
        public bool IsWriteEnable
        {
            get { return _isWriteEnable; }
            init { _isWriteEnable = value; }
        }

        public string TempData3
        {
            get { return _tempData3; }
            init { _tempData3 = value; }
        }

        /// <summary>
        /// Null fails validation but an empty string passes, so an empty blacklist is valid.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string BlackList { get; set; } = string.Empty;

        /// <summary>
        /// Without AllowEmptyStrings, an empty string also fails validation, so the string.Empty
        /// default is not enough and a non-empty whitelist must be configured.
        /// </summary>
        [Required]
        public string WhiteList { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets authentication cookie time to live.
        /// </summary>
        public TimeSpan AuthCookieTTL { get; init; }

        /// <summary>
        /// Gets or sets the download url type.
        /// </summary>
        public DirectLinkType DirectLinkType { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether SC will or won't verify root folder write permission. Default is false.
        /// </summary>
        public bool DisableFolderWritePermissionVerification { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether the "read" permission on folder should be explicitly verified. Default is false.
        /// </summary>
        public bool EnableExplicitReadPermissionVerification { get; init; }

        /// <summary>
        /// A value indicating whether SC will or won't reject a file upload when another file already exists with the same name. Default is false.
        /// </summary>
        public bool RenameFileOnUploadConflict { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether hidden items should be available via file service. Default is false.
        /// </summary>
        public bool ShowHiddenItems { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether SC supports byte ranges for downloading a file content. Default is false.
        /// </summary>
        public bool SupportRangeRequest { get; init; }

        /// <summary>
        /// Gets or sets the default virtual directory to be used when root is requested.
        /// </summary>
        public string DefaultUrl
        {
            get { return _defaultUrl; }
            init { _defaultUrl = value; }
        }

        #endregion

        #region Setters

        public VoidCallResult SetIsEnabled(bool isEnabled)
        {
            return _isEnabled = isEnabled;
        }

        /// <summary>
        /// Takes text: "true" in any letter case enables reads, and null, empty or unparsable text
        /// disables them, with no error.
        /// </summary>
        public VoidCallResult SetIsReadEnabled(string isReadEnabled)
        {
            return _isReadEnabled = bool.TryParse(isReadEnabled, out var value) && value;
        }

        /// <summary>
        /// Same parsing rule as reads: anything but a parsable "true" disables writes.
        /// </summary>
        public VoidCallResult SetIsWriteEnabled(string isWriteEnabled)
        {
            return _isWriteEnable = bool.TryParse(isWriteEnabled, out var value) && value;
        }

        /// <summary>
        /// Stores the value as given; null is allowed.
        /// </summary>
        public VoidCallResult SetTempData3(string value)
        {
            return _tempData3 = value;
        }

        public VoidCallResult SetDefaultUrl(string defaultUrl)
        {
            return _defaultUrl = defaultUrl;
        }

        #endregion
    }
}

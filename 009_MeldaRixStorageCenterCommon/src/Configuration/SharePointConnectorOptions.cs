using System.ComponentModel.DataAnnotations;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// Options for the document portal connector; the setters follow the same rules as the file
    /// share connector.
    /// </summary>
    public class SharePointConnectorOptions : ComponentOptionsBase
    {
        #region Options backing members

        private bool _isEnabled;
        private bool _isReadEnabled;
        private bool _isWriteEnable;
        private string _tempData4;
        private string _defaultUrl;

        #endregion

        #region Options

        /// <summary>
        /// Gets or sets a value indicating whether SharePoint Connector is enabled. Default is false.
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
        ///  Gets or sets a value indicating whether write operations are allowed. Default is false.
        /// </summary>
        public bool IsWriteEnable
        {
            get { return _isWriteEnable; }
            init { _isWriteEnable = value; }
        }

        /// <summary>
        /// An empty blacklist passes validation; null does not.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string BlackList { get; set; } = string.Empty;

        /// <summary>
        /// An empty whitelist fails validation, so one must be configured.
        /// </summary>
        [Required]
        public string WhiteList { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets key to configure shared encryption between Storage Center and Sharepoint
        /// </summary>
        public string TempData4
        {
            get { return _tempData4; }
            init { _tempData4 = value; }
        }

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
        /// Only a parsable "true", in any letter case, enables reads; anything else disables them
        /// without an error.
        /// </summary>
        public VoidCallResult SetIsReadEnabled(string isReadEnabled)
        {
            return _isReadEnabled = bool.TryParse(isReadEnabled, out var value) && value;
        }

        /// <summary>
        /// Only a parsable "true", in any letter case, enables writes; anything else disables them
        /// without an error.
        /// </summary>
        public VoidCallResult SetIsWriteEnabled(string isWriteEnabled)
        {
            return _isWriteEnable = bool.TryParse(isWriteEnabled, out var value) && value;
        }

        public VoidCallResult SetTempData4(string value)
        {
            return _tempData4 = value;
        }

        public VoidCallResult SetDefaultUrl(string defaultUrl)
        {
            return _defaultUrl = defaultUrl;
        }

        #endregion
    }
}

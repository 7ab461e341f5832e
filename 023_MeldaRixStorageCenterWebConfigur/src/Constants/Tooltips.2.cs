/*
 * Help text shown beside configuration form fields for zone setup, storage location, cloud storage
 * credentials, security scanning, connectors, passphrase, proxy and shared zones. TooltipClass
 * holds layout classes for the element that wraps a tooltip, and the other constants are tooltip
 * bodies. Several bodies contain literal double quotes written as \" escapes. That matters
 * wherever the text is placed inside a quoted attribute.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Constants
{
    public class Tooltips
    {
        /// <summary>
        /// Flex layout utility classes that line up the tooltip icon and its label vertically with
        /// a small gap.
        /// </summary>
        public const string TooltipClass = "d-flex align-items-center gap-2";
        /// <summary>
        /// ZoneName and JoinZone share their second and third sentences word for word. A wording
        /// change to that shared part should be made in both.
        /// </summary>
        public const string ZoneName = "Create a new Zone: MeldaRix StorageZones Controllers must be registered to a Zone to serve file requests. Multiple StorageZones Controllers inside a zone need to have access to the same file storage.";
        public const string JoinZone = "Join a existing Zone: MeldaRix StorageZones Controllers must be registered to a Zone to serve file requests. Multiple StorageZones Controllers inside a zone need to have access to the same file storage.";
        /// <summary>
        /// Lists the address forms a user may type, from a bare server name or IP to a full
        /// configservice URL. Any parsing of those forms is done outside these constants.
        /// </summary>
        public const string PrimaryZoneController = "Enter the name of the Primary Zone Controller, by default this is the first StorageZones Controller Server created for the selected Zone. This may be in the format \"servername\" or \"serverip\" or \"http://servername.subdomain.com/configservice\" or \"http://serverip/configservice\"";
        public const string HostName = "An unique identifier for your StorageZones Controller server. This name will be displayed in the MeldaRix Administrator console. (recommended: server hostname)";
        public const string ExternalAddress = "Externally resolvable (Internet accessible) URL for this StorageZones Controller server. This may be in the format \"https://servername.subdomain.com\" or \"servername.subdomain.com\". If an external load balancer is used, this will be the external address of the load balancer.";

        public const string EnableStorageZonesForMeldaRixData = "Create a customer-managed storage repository for MeldaRix.";
        /// <summary>
        /// The warning text is the only place here that tells the user the path may be overwritten,
        /// so it should not be shortened away.
        /// </summary>
        public const string Location = "The UNC path of your file server. WARNING: MeldaRix StorageZones Controller may overwrite any data in this path. This location should be reserved for MeldaRix storage only.";
        public const string UserName = "Login username for UNC path of your file server.";
        public const string Password = "Login password for UNC path of your file server.";
        public const string EnableEncryption = "The data stored in all the StorageZones Controllers in the Zone will be encrypted.";
        /// <summary>
        /// The text tells the user that scanning alone does not restrict access. Restricting files
        /// needs separate settings elsewhere in the web application.
        /// </summary>
        public const string DLPServiceEnabled = "If enabled, StorageZones Controller sends files to your 3rd-party ICAP-compatible DLP solution to be scanned for sensitive content. To restrict access and sharing of files based on the scan results, you must also enable and configure the Data Loss Prevention settings in the Admin section of the MeldaRix web application.";
        public const string DLPServiceURL = "URL of the ICAP Request Modification service. Ex: icap://server/reqmod/";
        public const string AntivirusServiceEnabled = "If enabled, StorageZones Controller sends files to your 3rd-party ICAP-compatible Antivirus solution to be scanned for viruses and malware.";
        /// <summary>
        /// Has the same text as DLPServiceURL but is a separate constant, so either field's help
        /// can change without affecting the other.
        /// </summary>
        public const string AntivirusServiceURL = "URL of the ICAP Request Modification service. Ex: icap://server/reqmod/";
        public const string OfficeOnlinePreviewServiceEnabled = "Specify the URL to your Microsoft Office Online Server, formerly known as Office Web Apps, to enable file previews (and editing) for MeldaRix data";
        public const string OfficeOnlinePreviewServiceURL = "External address of the Microsoft Office Online Server, formerly known as Office Web Apps. For example, https://myofficewebappsserver.domain.com";

        public const string AzureConfigAccountName = "Storage Account Name for Windows Azure Storage";
        public const string AzureConfigAccessKey = "Access Key for Windows Azure Storage";
        /// <summary>
        /// This text and AmazonConfigBucketName describe the Validate button flow rather than the
        /// field itself. The container or bucket list is meant to be filled only after the
        /// credentials are validated.
        /// </summary>
        public const string AzureConfigContainerName = "Click Validate to validate your credentials and enumerate container list";
        public const string AmazonConfigAccessKey = "Access Key ID for Amazon S3 Storage";
        public const string AmazonConfigSecretKey = "Secret Access Key for Amazon S3 Storage";
        public const string AmazonConfigBucketName = "Click Validate to validate your credentials and enumerate bucket list";

        public const string StorageZoneConnectors = "Enables access to existing Network File Shares and Microsoft SharePoint";
        public const string CIFSConnectorEnabled = "Enable access to existing Network File Shares";
        public const string SPConnectorEnabled = "Enable access to existing Microsoft SharePoint";
        /// <summary>
        /// Describes a two-stage check: a connection must first match Allowed Paths and is then
        /// tested against Denied Paths. "*" allows every internal host, and edits take effect only
        /// after an IIS restart.
        /// </summary>
        public const string AllowedPaths = "In-bound connections to StorageZones Connectors are first checked against this comma-separated list of allowed UNC paths or SharePoint server addresses. If the connection is allowed, the path is then checked against the \"Denied Paths\" list. A value of \"*\" allows connections to all hosts on the internal network. An IIS restart is required for changes to this field to take effect.";
        /// <summary>
        /// Must stay consistent with AllowedPaths, because each text refers to the other list by
        /// its quoted label.
        /// </summary>
        public const string DeniedPaths = "Only the in-bound connections permitted by \"Allowed Paths\" are checked against this comma-separated list of restricted UNC paths or SharePoint server addresses. An IIS restart is required for changes to this field to take effect.";
        public const string EnableCICOforCIFS = "When enabled, users can check out files from network file share connectors. While a file is checked out, it is read-only for other users.";
        public const string ServiceAccount = "A service account with write access to network file share connectors is required to use check in/check out.";

        /// <summary>
        /// The passphrase rule stated here repeats UpdatePassphrase.ErrMinPassphrase and the rule
        /// PassphraseRegEx enforces. All three must be changed together.
        /// </summary>
        public const string Passphrase = "The passphrase will be used to encrypt your storage key. You must use the same passphrase for each StorageZones Controller in a zone. Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.";
        public const string NewPassphrase = "Re-Enter Passphrase for Encryption.";
        public const string OldPassphrase = "Old Passphrase for Encryption.";

        public const string ProxyBypassAddress = "If your site proxies HTTP traffic and all StorageZones Controller traffic is on the same subnet, select the 'Bypass proxy server for local addresses'' check box so the controllers can communicate with each other. If the traffic is on different subnets, enter on each secondary controller the hostname or IP address of the primary controller.";

        public const string MultitenantZone = "A single storage zone that is shared by all tenants";
    }
}

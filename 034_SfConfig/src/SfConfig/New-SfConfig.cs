/*
 * PowerShell cmdlets that create or join a zone, reset or update its passphrase, and write a
 * connector list file. Each one does all its work in EndProcessing. It first points the logFile
 * app setting at ZoneUtilities' log path, then checks zone state through ZoneUtilities or
 * ConfigServiceHelpers. Each failure is reported with WriteError followed by a return, not a
 * throw. New-Zone and Join-Zone call ResetSCConfiguration when their later setup steps fail. Every
 * cmdlet also implements OnImport, which subscribes the shared assembly resolver and runs
 * Startup.Configure when the module is imported.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Security;
using System.Xml;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter;

namespace SfConfig
{
    /// <summary>
    /// Name, Path and Description are parallel arrays, and index i of each describes one connector.
    /// Path entries are overwritten in place with server URLs before the XML file is written, so
    /// after EndProcessing the Path array no longer holds the user's input.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "SfConfig")]
    public class New_SfConfig : PSCmdlet, IModuleAssemblyInitializer
    {
        [Parameter(
          Mandatory = true,
          Position = 0,
          HelpMessage = "External address to the StorageZone Connector server.")]
        [ValidateNotNullOrEmpty()]
        public string ExternalAddress { get; set; }
        [Parameter(
         Mandatory = true,
         Position = 1,
         HelpMessage = "Credentials for CIFS and SharePoint.")]
        [ValidateNotNullOrEmpty()]
        public PSCredential Credentials { get; set; }

        /// <summary>
        /// Must have the same length as Path and Description. EndProcessing stops before any
        /// request if the lengths differ.
        /// </summary>
        [Parameter(
         Mandatory = true,
         Position = 2,
         HelpMessage = "Connector Name.")]
        [ValidateNotNullOrEmpty()]
        public string[] Name { get; set; }

        /// <summary>
        /// Accepted forms are a file or UNC path, an http(s) SharePoint URL, or text containing
        /// %homedrive% or %tshomedrive%. GetProvider decides which provider segment each one maps
        /// to.
        /// </summary>
        [Parameter(
         Mandatory = true,
         Position = 3,
         HelpMessage = "Connector Path.")]
        [ValidateNotNullOrEmpty()]
        public string[] Path { get; set; }

        [Parameter(
         Mandatory = true,
         Position = 4,
         HelpMessage = "Connector Description.")]
        [ValidateNotNullOrEmpty()]
        public string[] Description { get; set; }

        /// <summary>
        /// Treated as a folder: '/default.sfconfig' is appended. When it is omitted, the file name
        /// alone is used, which XmlDocument.Save resolves against the process's current directory.
        /// </summary>
        [Parameter(
        Mandatory = false,
        Position = 5,
        HelpMessage = "Location to create the output file.")]
        [ValidateNotNullOrEmpty()]
        public string location { get; set; }

        /// <summary>
        /// The checks run in a fixed order: zone configured, stored passphrase still accepted,
        /// address scheme, array lengths. Then each path is resolved and the file is written. Any
        /// failed check returns before a single request is sent.
        /// </summary>
        protected override void EndProcessing()
        {
            // Set at the start of every cmdlet here, ahead of each LogManager call the cmdlet
            // makes.
            ConfigurationManager.AppSettings["logFile"] = ZoneUtilities.GetLogFilePath();
            if (!ZoneUtilities.IsConnectorsConfigured())
            {
                WriteError(new ErrorRecord(new ConfigurationErrorsException(),
                                   "A zone is not configured on this MeldaRix StorageZone Controller server. Create or Join a zone to continue.", ErrorCategory.InvalidOperation, null));
                return;
            }
            try
            {
                // The registry passphrase is handed to UpdatePassHandler. Only an exception whose
                // message is exactly 'UpdatePassphrase' produces a logged error that points to the
                // Update-Passphrase cmdlet. Any other exception ends the cmdlet with no error
                // record.
                ZoneUtilities.UpdatePassHandler(OnPremise.GetPassPhraseFromRegistry(), null);
            }
            catch (Exception ex)
            {
                if (ex.Message == "UpdatePassphrase")
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.StorageCenterLog, string.Format("New_SfConfig::The passphrase for this Zone has changed. Use Update-Passphrase command to update the passphrase."));
                    WriteError(new ErrorRecord(new ConfigurationErrorsException(),
                                   "New_SfConfig::The passphrase for this Zone has changed. Use Update-Passphrase command to update the passphrase.", ErrorCategory.InvalidOperation, null));
                }
                return;
            }
            // URL valid check , if http or https
            if (!(ExternalAddress.ToLower().StartsWith("http://") || ExternalAddress.ToLower().StartsWith("https://")))
            {
                WriteError(new ErrorRecord(new ArgumentException(), "Invalid external address. The address needs to start with 'http://' or 'https://'.", ErrorCategory.InvalidArgument, null));
                return;
            }

            // Example: three names with two paths stop here, so nothing is sent and no file is
            // written.
            if (Name.Length != Path.Length || Name.Length != Description.Length)
            {
                WriteError(new ErrorRecord(new ArgumentException(), "The size of input does not match.", ErrorCategory.InvalidArgument, null));
                return;
            }

            // A path with no provider is reported as output text and left unchanged.
            // GenerateXMLFile still writes it as the url of that connector.
            for (int i = 0; i < Name.Length; i++)
            {
                string provider = GetProvider(Path[i]);
                if (String.IsNullOrEmpty(provider))
                    WriteObject(String.Format("Path could not be resolved:[{0}]", Path[i]));
                else
                {
                    // send a request and ge the URL
                    ExternalAddress = ExternalAddress.TrimEnd('/');
                    // encode UTF8 the url
                    Path[i] = Uri.EscapeDataString(Path[i]);
                    // construct the request string
                    string requestString = String.Format("{0}/{1}/v3/Items/ByPath?path={2}", ExternalAddress, provider, Path[i]);

                    // send the request
                    string result = jsonParse(SendRequest(requestString), "url");

                    Path[i] = result;
                }
            }

            // Reached even when some entries failed to resolve. The loop reports those failures
            // but never stops the file from being written.
            GenerateXMLFile();
        }

        public string GetProvider(String item)
        {
            String provider = String.Empty;
            try
            {

                string itemLower = item.ToLowerInvariant();
                if (itemLower.Contains("%homedrive%") || itemLower.Contains("%tshomedrive%"))
                    return "cifs";

                var uri = new Uri(item);

                if (uri.Scheme.ToLower() == "file")
                    provider = "cifs";
                else if (uri.Scheme.ToLower() == "http" || uri.Scheme.ToLower() == "https")
                    provider = "sp";
            }
            catch (Exception e)
            {
                WriteError(new ErrorRecord(e, "GetProvider: Invalid CIFS/SharePoint path.", ErrorCategory.NotSpecified, item));
            }
            return provider;
        }

        /// <summary>
        /// Builds a sfconfig root with a version element and an sfconnectors list holding one
        /// sfconnector per index. Each sfconnector has version, name, description and url taken
        /// from Name, Description and Path at that index. Text nodes are escaped on save, so
        /// 'A&amp;B' is stored as 'A&amp;amp;B'. It returns true whenever Save completes; an
        /// exception from Save propagates to EndProcessing.
        /// </summary>
        public bool GenerateXMLFile()
        {
            // declare new document
            XmlDocument doc = new XmlDocument();
            // add xml declaration
            XmlNode xmlDeclaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(xmlDeclaration);

            XmlNode root = doc.CreateElement("sfconfig");
            doc.AppendChild(root);

            XmlNode version = doc.CreateElement("version");
            version.AppendChild(doc.CreateTextNode("2.0"));
            root.AppendChild(version);

            XmlNode connectors = doc.CreateElement("sfconnectors");
            root.AppendChild(connectors);

            // Create bulk connector elements
            for (int i = 0; i < Name.Length; i++)
            {
                XmlNode connectorBulk = doc.CreateElement("sfconnector");
                connectors.AppendChild(connectorBulk);

                XmlNode versionBulk = doc.CreateElement("version");
                versionBulk.AppendChild(doc.CreateTextNode("2.0"));
                connectorBulk.AppendChild(versionBulk);

                XmlNode name = doc.CreateElement("name");
                name.AppendChild(doc.CreateTextNode(Name[i]));
                connectorBulk.AppendChild(name);

                XmlNode description = doc.CreateElement("description");
                description.AppendChild(doc.CreateTextNode(Description[i]));
                connectorBulk.AppendChild(description);

                XmlNode url = doc.CreateElement("url");
                url.AppendChild(doc.CreateTextNode(Path[i]));
                connectorBulk.AppendChild(url);
            }
            // Check for alternate location to download generated file
            if (String.IsNullOrEmpty(location))
                location = "default.sfconfig";
            else
                location = location.TrimEnd('/') + "/default.sfconfig";

            // location is reassigned before saving. For example, 'C:/out/' becomes
            // 'C:/out/default.sfconfig', and a null or empty value becomes 'default.sfconfig'.
            doc.Save(location);
            return true;
        }

        /// <summary>
        /// Sends a GET to url and returns the whole response body as text. Any exception writes an
        /// error record tagged with the url and returns an empty string. This includes the
        /// WebException that GetResponse throws for a non-success status.
        /// </summary>
        public string SendRequest(string url)
        {
            string json_string = string.Empty;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = "application/x-www-form-urlencoded";

                // The PSCredential is converted to a NetworkCredential. HttpWebRequest sends it
                // when the server issues an authentication challenge.
                request.Credentials = Credentials.GetNetworkCredential();

                HttpWebResponse response = null;

                response = (HttpWebResponse)request.GetResponse();

                // Disposing the reader also closes the response stream. response.Close then
                // releases the connection.
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    json_string = reader.ReadToEnd();
                    reader.Close();
                }
                response.Close();
            }
            catch (Exception e)
            {
                WriteError(new ErrorRecord(e, "SendRequest:", ErrorCategory.NotSpecified, url));
                return json_string;
            }
            return json_string;
        }

        public string jsonParse(string json_data, string value)
        {

            string token = string.Empty;
            try
            {
                Dictionary<string, string> res = SafeJsonConverter.Deserialize<Dictionary<string, string>>(json_data);
                token = res[value];
            }
            catch (Exception e)
            {
                WriteError(new ErrorRecord(e, "jsonParse:", ErrorCategory.ParserError, json_data));
                return token;
            }
            return token;
        }

        /// <summary>
        /// IModuleAssemblyInitializer calls this when the module is imported. The handler runs only
        /// after normal probing fails to find an assembly; it then lets Newtonsoft.Json load from
        /// this module's own folder.
        /// </summary>
        public void OnImport()
        {
            // Handle loading additional dll assemblies.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetResolvedAssembly;

            // Configure for .NET 4.0 only
            Startup.Configure();
        }
    }
    /// <summary>
    /// Makes this server the primary controller of a new zone. It saves the passphrase, records the
    /// server's identity in the registry, pushes general and connector settings, and creates CIFS
    /// and SharePoint connectors through the config service.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "Zone")]
    public class New_Zone : System.Management.Automation.PSCmdlet, System.Management.Automation.IModuleAssemblyInitializer
    {
        [Parameter(
            Mandatory = true,
            Position = 0,
            HelpMessage = "The passphrase will be used to encrypt your storage key. You must use the same passphrase for each StorageZones Controller.")]
        [ValidateNotNullOrEmpty()]
        public string Passphrase { get; set; }

        [Parameter(
            Mandatory = true,
            Position = 1,
            HelpMessage = "External address to the StorageZone Connector server.")]
        [ValidateNotNullOrEmpty()]
        public string ExternalAddress { get; set; }

        /// <summary>
        /// If a zone already exists, result stays false, so the method leaves through the !result
        /// check below. That path runs no setup step and no reset.
        /// </summary>
        protected override void EndProcessing()
        {
            bool result = false;
            ConfigurationManager.AppSettings["logFile"] = ZoneUtilities.GetLogFilePath();
            if (ZoneUtilities.IsConnectorsConfigured())
            {
                WriteError(new ErrorRecord(new NotSupportedException(),
                                   "Create Zone:: A zone is already configured on this MeldaRix StorageZone Controller server. Reinstall the application to create a new zone.", ErrorCategory.InvalidOperation, null));
            }
            else
            {
                result = ZoneUtilities.ConfigureConfigService(Passphrase);
            }

            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone::  Failed to save PassPhrase.", ErrorCategory.NotSpecified, null));
                return;
            }

            // The three steps chain on result. A false from one skips the rest; for example, a
            // failed CIFS step means the SharePoint connector is never created.
            if (result)
            {
                result = CreateStorageCenter();
            }

            if (result)
            {
                result = CreateCIFSConnector();
            }

            if (result)
            {
                result = CreateSPConnector();
            }

            // Rollback is reached only after ConfigureConfigService succeeded, because the earlier
            // return handles its failure.
            if (!result)
            {
                // Reset config values
                ZoneUtilities.ResetSCConfiguration();
            }
        }

        #region "Private Methods"
        /// <summary>
        /// Must run before CreateCIFSConnector and CreateSPConnector. It stores a fresh GUID
        /// controller id, the external address and the host name in ZoneUtilities static fields,
        /// and both connector methods read those fields for their bindings. It then marks this
        /// server as primary in the registry and pushes the general and connector config. A false
        /// from any step is returned at once.
        /// </summary>
        public bool CreateStorageCenter()
        {
            bool result = false;
            string storageCenterID = System.Guid.NewGuid().ToString();

            ZoneUtilities.sStorageCenterID = storageCenterID;
            ZoneUtilities.sExtAddress = ExternalAddress;
            ZoneUtilities.sHostname = System.Net.Dns.GetHostName();

            // The && chain stops at the first write that returns false, so later values stay
            // unwritten. PrimaryConfigServiceUrl is copied from this server's own ConfigServiceUrl
            // registry value.
            if (!(OnPremise.setRegistryValue("StorageCenterID", storageCenterID) &&
                OnPremise.setRegistryValue("isPrimaryConfigServer", "true") &&
                OnPremise.setRegistryValue("PrimaryConfigServiceUrl", OnPremise.getRegistryValue("ConfigServiceUrl", null))))
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to save Primary Zone Controller details in the registry.", ErrorCategory.NotSpecified, null));
                return result;
            }

            // Both connector types are switched on, and the REST address points at this host's
            // /rest/ endpoint.
            MeldaRix.StorageCenter.Common.Configuration.StorageCenterConfig storagecenterConfig = new MeldaRix.StorageCenter.Common.Configuration.StorageCenterConfig();
            // General Config
            storagecenterConfig.CIFSEnabled = "true";
            storagecenterConfig.SPEnabled = "true";
            storagecenterConfig.MeldaRixUrl = "http://localhost/rest/";

            string basePath = OnPremise.getRegistryValue("InstallDir", null);

            result = ConfigServiceHelpers.UpdateConfigUsingCS(storagecenterConfig);
            // Connector Config
            if (result)
            {
                // Sent only when the general config update returned true. The WhiteList and
                // BlackList values are the literal strings shown.
                MeldaRix.StorageCenter.Common.Configuration.ConnectorsConfig connectorConfig = new MeldaRix.StorageCenter.Common.Configuration.ConnectorsConfig();
                connectorConfig.WhiteList = "*";
                connectorConfig.BlackList = string.Empty;

                result = ConfigServiceHelpers.UpdateConnectorsConfigUsingCS(connectorConfig);
            }

            return result;
        }

        /// <summary>
        /// Each step must succeed before the next one runs. The method creates a key, encrypts it
        /// with the zone passphrase, saves the CIFS config with read and write enabled, and then
        /// binds the cifsConnectorUri registry value to the host, controller id and address that
        /// CreateStorageCenter set. An empty key, empty ciphertext or a false save writes an error
        /// and returns false.
        /// </summary>
        public bool CreateCIFSConnector()
        {
            bool result = false;
            MeldaRix.StorageCenter.Common.Configuration.CIFSConfig cifsConfig = new MeldaRix.StorageCenter.Common.Configuration.CIFSConfig();
            string cifsEncryptionKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(cifsEncryptionKey))
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to create CIFS encryption key.", ErrorCategory.NotSpecified, null));
                return result;
            }
            // Encryption key stored as temp3
            string encryptKey = OnPremise.EncryptKeyAES(cifsEncryptionKey, Passphrase, true);
            if (string.IsNullOrEmpty(encryptKey))
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to encrypt CIFS encryption key.", ErrorCategory.NotSpecified, null));
                return result;
            }

            cifsConfig.TempData3 = encryptKey;
            cifsConfig.ReadEnabled = "True";
            cifsConfig.WriteEnabled = "True";

            result = ConfigServiceHelpers.UpdateCIFSConfigUsingCS(cifsConfig);

            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to save CIFS Configuration Settings.", ErrorCategory.NotSpecified, null));
                return result;
            }

            string cifsURL = OnPremise.getRegistryValue("cifsConnectorUri", null);
            result = ConfigServiceHelpers.UpdateCIFSConnectorBindingUsingCS(ZoneUtilities.sHostname, ZoneUtilities.sStorageCenterID, ZoneUtilities.sExtAddress, cifsURL);

            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to save CIFS ConfigService Binding.", ErrorCategory.NotSpecified, null));
                return result;
            }
            return result;
        }

        /// <summary>
        /// Follows the same sequence as CreateCIFSConnector, with its own CreateEncryptionKey call.
        /// The encrypted key goes into TempData4, and the binding uses the spConnectorUri registry
        /// value.
        /// </summary>
        public bool CreateSPConnector()
        {
            bool result = false;
            MeldaRix.StorageCenter.Common.Configuration.SharePointConfig spConfig = new MeldaRix.StorageCenter.Common.Configuration.SharePointConfig();
            string spEncryptionKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(spEncryptionKey))
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to create SharePoint encryption key.", ErrorCategory.NotSpecified, null));
                return result;
            }
            string encryptKey = OnPremise.EncryptKeyAES(spEncryptionKey, Passphrase, true);
            if (string.IsNullOrEmpty(encryptKey))
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to encrypt SharePoint encryption key.", ErrorCategory.NotSpecified, null));
                return result;
            }

            spConfig.TempData4 = encryptKey;
            spConfig.ReadEnabled = "True";
            spConfig.WriteEnabled = "True";

            result = ConfigServiceHelpers.UpdateSharePointConfigUsingCS(spConfig);

            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to save SharePoint Configuration Settings.", ErrorCategory.NotSpecified, null));
                return result;
            }

            string spURL = OnPremise.getRegistryValue("spConnectorUri", null);
            result = ConfigServiceHelpers.UpdateSPConnectorBindingUsingCS(ZoneUtilities.sHostname, ZoneUtilities.sStorageCenterID, ZoneUtilities.sExtAddress, spURL);

            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Create Zone:: Failed to save SharePoint ConfigService Binding.", ErrorCategory.NotSpecified, null));
                return result;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Same import hook as New_SfConfig.OnImport, subscribing the shared resolver and running
        /// Startup.Configure.
        /// </summary>
        public void OnImport()
        {
            // Handle loading additional dll assemblies.                
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetResolvedAssembly;

            // Configure for .NET 4.0 only
            Startup.Configure();
        }
    }

    /// <summary>
    /// Adds this server to an existing zone as a secondary controller. It finds the primary's
    /// config service from a name, IP or URL, and checks the passphrase against that service. It
    /// then records the primary, saves the passphrase and pulls the full configuration.
    /// </summary>
    [Cmdlet(VerbsCommon.Join, "Zone")]
    public class Join_Zone : System.Management.Automation.PSCmdlet, System.Management.Automation.IModuleAssemblyInitializer
    {
        [Parameter(
            Mandatory = true,
            Position = 0,
            HelpMessage = "The passphrase will be used to encrypt your storage key. You must use the same passphrase for each StorageZones Controller.")]
        [ValidateNotNullOrEmpty()]
        public string Passphrase { get; set; }

        [Parameter(
            Mandatory = true,
            Position = 1,
            HelpMessage = "Enter the name of the Primary Zone Controller, by default this is the first StorageZones Controller Server created for the selected Zone. This may be in the format 'servername' or 'serverip' or 'http://servername.subdomain.com/configservice' or 'http://serverip/configservice'")]
        [ValidateNotNullOrEmpty()]
        public string PrimaryController { get; set; }

        protected override void EndProcessing()
        {
            bool result = false;
            ConfigurationManager.AppSettings["logFile"] = ZoneUtilities.GetLogFilePath();
            if (ZoneUtilities.IsConnectorsConfigured())
            {
                WriteError(new ErrorRecord(new NotSupportedException(),
                                   "A zone is already configured on this MeldaRix StorageZone Controller server. Reinstall the application to join a zone.", ErrorCategory.InvalidOperation, null));
                return;
            }
            string primaryCS = ZoneUtilities.GetPrimaryCSUrl(PrimaryController);
            if (string.IsNullOrEmpty(primaryCS))
            {
                WriteError(new ErrorRecord(new Exception(), "Join Zone:: Failed to get Primary Controler address.", ErrorCategory.NotSpecified, null));
                return;
            }
            primaryCS = primaryCS.TrimEnd('/') + "/";

            // Validate passphrase.
            try
            {
                // An exception here is reported with its message and stack trace and ends the
                // cmdlet. A plain false means the passphrase does not match the zone's.
                result = ZoneUtilities.ValidatePassphrase(Passphrase, primaryCS);
            }
            catch (Exception e)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.StorageCenterLog, string.Format("Join_Zone::Error validating passphrase Exception: {0} {1}.", e.Message, e.StackTrace));
                WriteError(new ErrorRecord(new ConfigurationErrorsException(),
                                   string.Format("Join_Zone::Error validating passphrase Exception: {0} {1}.", e.Message, e.StackTrace), ErrorCategory.InvalidOperation, null));
                return;
            }

            if (result)
            {
                result = JoinStorageCenter(primaryCS);
            }
            else
            {
                WriteError(new ErrorRecord(new ArgumentException(), "Join Zone:: The Passphrase you entered does not match the one configured for this zone. Try again.", ErrorCategory.InvalidArgument, null));
                return;
            }

            // Only a failure inside JoinStorageCenter reaches the reset. Validation failures
            // return earlier, before any registry write.
            if (!result)
            {
                // Reset config values
                ZoneUtilities.ResetSCConfiguration();
            }
        }

        #region "Private Methods"
        /// <summary>
        /// Writes a new controller id, isPrimaryConfigServer=false and the primary's URL to the
        /// registry. It then saves the passphrase and fetches all configuration from the config
        /// service. Once the passphrase is saved, nothing after it can make the method return
        /// false.
        /// </summary>
        public bool JoinStorageCenter(string PrimaryCS)
        {
            bool result = false;
            string storageCenterID = System.Guid.NewGuid().ToString();

            if (!(OnPremise.setRegistryValue("StorageCenterID", storageCenterID) &&
                OnPremise.setRegistryValue("isPrimaryConfigServer", "false") &&
                OnPremise.setRegistryValue("PrimaryConfigServiceUrl", PrimaryCS)))
            {
                WriteError(new ErrorRecord(new Exception(), "Join Zone:: Failed to save Primary Zone Controller details in the registry.", ErrorCategory.NotSpecified, null));
                return result;
            }

            result = ZoneUtilities.ConfigureConfigService(Passphrase);
            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Join Zone::  Failed to save PassPhrase.", ErrorCategory.NotSpecified, null));
                return result;
            }

            ConfigServiceHelpers.GetAllConfigfromCS(default(ConfigServiceHelpers.ConfigServerType), false, null, null, true);
            // succesfully joined the zone
            return result = true;
        }
        #endregion
        /// <summary>
        /// Same import hook as New_SfConfig.OnImport.
        /// </summary>
        public void OnImport()
        {
            // Handle loading additional dll assemblies.                
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetResolvedAssembly;

            // Configure for .NET 4.0 only
            Startup.Configure();
        }
    }

    /// <summary>
    /// Changes the zone passphrase, and runs only on the primary controller. It checks
    /// OldPassphrase, then saves NewPassphrase through ConfigureConfigService. Secondaries then run
    /// Update-Passphrase with the new value.
    /// </summary>
    [Cmdlet(VerbsCommon.Reset, "Passphrase")]
    public class Reset_Passphrase : System.Management.Automation.PSCmdlet, System.Management.Automation.IModuleAssemblyInitializer
    {

        [Parameter(
           Mandatory = true,
           Position = 0,
           HelpMessage = "Old Passphrase.")]
        [ValidateNotNullOrEmpty()]
        public string OldPassphrase { get; set; }

        [Parameter(
           Mandatory = true,
           Position = 1,
           HelpMessage = "New Passphrase.")]
        [ValidateNotNullOrEmpty()]
        public string NewPassphrase { get; set; }
        
        protected override void EndProcessing()
        {
            bool result = false;
            ConfigurationManager.AppSettings["logFile"] = ZoneUtilities.GetLogFilePath();
            if (!ConfigServiceHelpers.IsPrimaryConfigServer())
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.StorageCenterLog, string.Format("Reset_Passphrase::Passphrase can not be reset from a secondary controller. Please update the passphrase from the Primary controller."));
                WriteError(new ErrorRecord(new ArgumentException(),
                                   "Reset_Passphrase::Passphrase can not be reset from a secondary controller. Please update the passphrase from the Primary controller.", ErrorCategory.InvalidOperation, null));
                return;
            }
            try
            {
                // Unlike Join_Zone, no controller URL is passed; null is given as the second
                // argument.
                result = ZoneUtilities.ValidatePassphrase(OldPassphrase, null);
            }
            catch (Exception e)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.StorageCenterLog, string.Format("Reset_Passphrase::Error validating passphrase Exception: {0} {1}.", e.Message, e.StackTrace));
                WriteError(new ErrorRecord(new ConfigurationErrorsException(),
                                   string.Format("Reset_Passphrase::Error validating passphrase Exception: {0} {1}.", e.Message, e.StackTrace), ErrorCategory.InvalidOperation, null));
                return;
            }
            if (!result)
            {
                WriteError(new ErrorRecord(new ArgumentException(), "Reset Passphrase:: The Passphrase you entered does not match the one configured for this zone. Try again.", ErrorCategory.InvalidArgument, null));
                return ;
            }
            result = ZoneUtilities.ConfigureConfigService(NewPassphrase);
            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Reset Passphrase:: Failed to save PassPhrase.", ErrorCategory.NotSpecified, null));
                return;
            }
        }
        /// <summary>
        /// Same import hook as New_SfConfig.OnImport.
        /// </summary>
        public void OnImport()
        {
            // Handle loading additional dll assemblies.                
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetResolvedAssembly;

            // Configure for .NET 4.0 only
            Startup.Configure();
        }
    }

    /// <summary>
    /// Runs only on a secondary controller after the passphrase was reset on the primary. There is
    /// no old value to give, so NewPassphrase itself is validated. It is then saved and all
    /// configuration is reloaded.
    /// </summary>
    [Cmdlet(VerbsData.Update, "Passphrase")]
    public class Update_Passphrase : System.Management.Automation.PSCmdlet, System.Management.Automation.IModuleAssemblyInitializer
    {
        [Parameter(
           Mandatory = true,
           Position = 0,
           HelpMessage = "New Passphrase.")]
        [ValidateNotNullOrEmpty()]
        public string NewPassphrase { get; set; }

        protected override void EndProcessing()
        {
            bool result = false;
            ConfigurationManager.AppSettings["logFile"] = ZoneUtilities.GetLogFilePath();
            if (ConfigServiceHelpers.IsPrimaryConfigServer())
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.StorageCenterLog, string.Format("Update_Passphrase::Passphrase can not be updated from a Primary controller. Please use Reset-Passphrase to set a new passphrase."));
                WriteError(new ErrorRecord(new ArgumentException(),
                                   "Update_Passphrase::Passphrase can not be updated from a Primary controller. Please use Reset-Passphrase to set a new passphrase.", ErrorCategory.InvalidOperation, null));
                return;
            }
            try
            {
                result = ZoneUtilities.ValidatePassphrase(NewPassphrase, null);
            }
            catch (Exception e)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.StorageCenterLog, string.Format("Update_Passphrase::Error validating passphrase Exception: {0} {1}.", e.Message, e.StackTrace));
                WriteError(new ErrorRecord(new ConfigurationErrorsException(),
                                   string.Format("Update_Passphrase::Error validating passphrase Exception: {0} {1}.", e.Message, e.StackTrace), ErrorCategory.InvalidOperation, null));
                return;
            }
            if (!result)
            {
                WriteError(new ErrorRecord(new ArgumentException(), "Reset Passphrase:: The Passphrase you entered does not match the one configured for this zone. Try again.", ErrorCategory.InvalidArgument, null));
                return;
            }
            result = ZoneUtilities.ConfigureConfigService(NewPassphrase);
            if (!result)
            {
                WriteError(new ErrorRecord(new Exception(), "Update_Passphrase:: Failed to save PassPhrase.", ErrorCategory.NotSpecified, null));
                return;
            }
            // Reloads configuration only after the new passphrase is saved, using the same
            // arguments as JoinStorageCenter.
            ConfigServiceHelpers.GetAllConfigfromCS(default(ConfigServiceHelpers.ConfigServerType), false, null, null, true);
        }
        /// <summary>
        /// Same import hook as New_SfConfig.OnImport.
        /// </summary>
        public void OnImport()
        {
            // Handle loading additional dll assemblies.                
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetResolvedAssembly;

            // Configure for .NET 4.0 only
            Startup.Configure();
        }
    }
}

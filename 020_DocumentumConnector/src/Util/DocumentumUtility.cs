/*
 * Connects a storage connector's item model to a Documentum REST service. Server URLs, with the
 * runtime type name appended, are turned into URL-safe Base64 ids, and those ids are resolved back
 * into HomeDoc, Repository, Cabinet, Folder or Document objects. On top of that sit listing,
 * uploading, property reads and permission checks. The hierarchy runs HomeDoc → Repository →
 * Cabinet → Folder → Document: GetChildren walks down it and GetParent walks up. Server calls take
 * basic-auth credentials from the ASP.NET cache, keyed by the DocumentumConnector_AuthId cookie. A
 * second group of helpers decrypts configured folder paths, fills in user tokens and reads
 * settings through OnPremise.ReadFromConfigFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.IO;
using System.Security.Principal;
using Emc.Documentum.Rest.Sample.Http.DataModel;
using Emc.Documentum.Rest.Sample.Http.Net;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using Emc.Documentum.Rest.Sample.Http.Utillity;
using System.Security;
using Folder = Emc.Documentum.Rest.Sample.Http.DataModel.Folder;

namespace DocumentumConnector.Util
{
    /// <summary>
    /// This class is the util class, which will interact with DocuemntumClient APIs.
    /// </summary>
    public class DocumentumUtility
    {
        //variables to be replaced in the URL
        private const string VAR_USERNAME = "%username%";
        /// <summary>
        /// Path tokens matched case-insensitively by isUserNamePath and isUserDomainPath and
        /// replaced in GetDecryptedPathById.
        /// </summary>
        private const string VAR_USERDOMAIN = "%userdomain%";
        /// <summary>
        /// Static backing field shared by every request; volatile makes a reference swapped by the
        /// setter visible to other threads without locking.
        /// </summary>
        private static volatile string[] _g_DocumentLibrariesToHide = null;


        //property names
        private const string PROPERTY_MODIFIED_DATE = "r_modify_date";
        /// <summary>
        /// Documentum attribute names looked up through GetDocumentumItemPropertyValue, which only
        /// answers for Document and Folder objects.
        /// </summary>
        private const string PROPERTY_CREATION_DATE = "r_creation_date";
        private const string PROPERTY_OWNER_NAME = "owner_name";
        private const string PROPERTY_CONTENT_SIZE = "r_content_size";
        
        /// <summary>
        /// SanitizeId cuts an incoming id at the first occurrence of this text, so anything
        /// appended after it is ignored when resolving the item.
        /// </summary>
        public const string FILE_ID_DELIMETER = "MeldaRix"; //delimeter is used while appending file-id in the file name while downloading.

        /// <summary>
        /// Get-only static property with no initializer in this class, so nothing here assigns it.
        /// </summary>
        public static string[] G_URLPathIgnore { get; }

        /// <summary>
        /// Reads and writes go through the volatile field, so all requests share one array
        /// reference.
        /// </summary>
        public static string[] G_DocumentLibrariesToHide { get => _g_DocumentLibrariesToHide; set => _g_DocumentLibrariesToHide = value; }
        /// <summary>
        /// Creates a new folder under the parent folder and returns the newly created folder.
        /// </summary>
        /// <param name="parentItem">third part folder object</param>
        /// <param name="foldername">name of folder</param>
        /// <returns>newly created folder object</returns>
        public static Object CreateFolder(Object parentItem, string foldername, bool overwrite = true)
        {
            // IsFolder also accepts HomeDoc and Repository. Those pass this check but fall to the
            // final branch below and get null.
            if (!IsFolder(parentItem))
            {
                throw new ODataException(System.Net.HttpStatusCode.NotFound, "CreateFolder is a property of Folders");
            }

            try
            {
                // The new folder carries its name both as the model Name and as the object_name
                // and r_object_type properties that make up the posted object.
                var newFolder = new Emc.Documentum.Rest.Sample.Http.DataModel.Folder
                {
                    Name = foldername,
                    Type = "dm_folder",
                };

                newFolder.Properties.Add("object_name", foldername);
                newFolder.Properties.Add("r_object_type", "dm_folder");

                var options = new GenericOptions();
                // The overwrite flag is sent as the query value "True" or "False", the output of
                // bool.ToString.
                options.SetQuery("overwrite", overwrite.ToString());

                // Only Folder and Cabinet can create subfolders; the cast picks the matching
                // CreateSubFolder call.
                if (parentItem is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
                {
                    return (parentItem as Emc.Documentum.Rest.Sample.Http.DataModel.Folder).CreateSubFolder(newFolder, options);
                }
                else if (parentItem is Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet)
                {
                    return (parentItem as Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet).CreateSubFolder(newFolder, options);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Every failure, including a server rejection, is logged without the exception
                // details and becomes a null result, so callers must check for null.
                LogManager.WriteLog(LogLevel.ERROR, LogMessageType.OUTGOING_CALL, string.Format("DocumentumUtility::CreateFolder Failed to create folder"));
                return null;
            }
        }

        /// <summary>
        /// Returns the third party object (file or folder) of the specified Id.
        /// </summary>
        /// <param name="id">item id</param>
        /// <returns>third party folder or file object</returns>
        public static Object Get(string id)
        {
            LogManager.WriteLog1(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, string.Format("DocumentumUtility::Get({0})", id));
            // An id may carry a suffix that starts with FILE_ID_DELIMETER; it is cut off before
            // decoding.
            id = SanitizeId(id);

            string username;
            string password;

            // Both values are null when the auth cookie or either cached entry is missing; that
            // case becomes a 401 before any network call.
            RetrieveCredsForBasicAuth(out username, out password);

            if (username == null || password == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
            }

            // The first attempt uses the cached username exactly as it was stored, which may
            // include a domain prefix.
            RawHttpClient client = new RawHttpClient(username, password);
            try
            {
                return Get(id, client);
            }
            catch (Exception)
            {
                // When AddDomainToUsername is "1", no retry with a stripped name is made and the
                // first failure maps straight to 401.
                var addDomain = OnPremise.ReadFromConfigFile("AddDomainToUsername");
                if (addDomain == "1")
                {
                    throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
                }

                username = GetCuratedUsername(username);
                if (username == null)
                {
                    throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
                }

                // The password is reused unchanged; only the username differs from the first
                // attempt.
                client = new RawHttpClient(username, password);
                try
                {
                    return Get(id, client);
                }
                catch (Exception ex)
                {
                    // After two failed attempts the cached credentials and the cookie are dropped,
                    // so the next request must supply credentials again.
                    ClearCachedCredentials();
                    LogManager.WriteLog1(LogLevel.ERROR, LogMessageType.OUTGOING_CALL, String.Format("Unauthorized, Exception thrown Message({0}) StackTrace({1}))", ex.Message, ex.StackTrace));
                    throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
                }
            }
        }

        private static void ClearCachedCredentials()
        {
            // Without the cookie there is no cache key, so nothing is cleared.
            var authCookie = HttpContext.Current.Request.Cookies["DocumentumConnector_AuthId"];
            if (authCookie == null)
            {
                return;
            }

            string authKey = authCookie.Value;
            // The cookie value is the base key; the user and password entries live under the same
            // key with "_user" and "_pswd" appended, matching RetrieveCredsForBasicAuth.
            HttpContext.Current.Cache.Remove(authKey);
            HttpContext.Current.Cache.Remove(authKey + "_user");
            HttpContext.Current.Cache.Remove(authKey + "_pswd");
            // The cookie is removed from the response collection first, so the expired copy set
            // below is the only one sent.
            HttpContext.Current.Response.Cookies.Remove("DocumentumConnector_AuthId");
            // An expiry one day in the past and an empty value make the browser discard the
            // cookie.
            authCookie.Expires = DateTime.Now.AddDays(-1d);
            authCookie.Value = null;
            HttpContext.Current.Response.SetCookie(authCookie);
        }

        private static string SanitizeId(string id)
        {
            if (id != null)
            {
                // Ordinal, case-sensitive search for the delimiter, e.g. "abcMeldaRixreport.pdf"
                // becomes "abc". A null id is returned unchanged.
                int index = id.IndexOf(FILE_ID_DELIMETER);
                if (index > -1)
                {
                    id = id.Substring(0, index);
                }
            }
            return id;
        }

        private static string GetCuratedUsername(string username)
        {            
            // Both separators count, so "a/b\c" splits into three parts and the second one, "b",
            // is returned.
            char[] sep = { '\\', '/' };
            string[] credentials = username.Split(sep);            
            if (credentials.Length > 1)
            {
                return credentials[1];
            }
            // A name with no separator has nothing to strip, and the null makes callers answer
            // 401.
            return null;
        }

        internal static Object Get(string id, RawHttpClient client)
        {
            Object item = null;
            // The decoded text is either "url|TypeName", as built by GetId for linkable objects,
            // or a bare URL for the service root.
            string name = GetNameFromId(id);

            // Only the first two parts are used; a third '|' segment is ignored.
            string[] parameters = name.Split('|');
            if (parameters.Length > 1)
            {
                name = parameters[0];
                string type = parameters[1];
                // The type names match the runtime class names that GetId appends. An unrecognised
                // name leaves item null.
                if (type == "Repository")
                {
                    item = client.Get<Repository>(name, null);
                }
                else if (type == "Cabinet")
                {
                    item = client.Get<Cabinet>(name, null);
                }
                else if (type == "Folder")
                {
                    item = client.Get<Folder>(name, null);
                }
                else if (type == "Document")
                {
                    item = client.Get<Document>(name, null);
                }
            }
            else
            {
                // With no type suffix, the URL is cut to scheme and authority and the fixed
                // "/dctm-rest/services" root is fetched as the HomeDoc.
                name = new Uri(name).GetLeftPart(UriPartial.Authority) + "/dctm-rest/services";
                item = client.Get<HomeDoc>(name, null);
            }
            return item;
        }

        public static string GetNameFromId(string id)
        {
            // Null and empty ids both map to an empty name. Get then fails when it builds a Uri
            // from it, which its callers turn into a 401.
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }
            // Percent escapes are undone first, because GetIdFromName escapes its output.
            id = Uri.UnescapeDataString(id);
            // Reverses the URL-safe alphabet: '!' back to '/', '-' to '+' and '_' to '='. For
            // example "ab!c-d__" becomes "ab/c+d==". Convert.FromBase64String throws on text that
            // is not valid Base64.
            id = id.Replace('!', '/').Replace('-', '+').Replace('_', '=');
            var idBytes = Convert.FromBase64String(id);
            return Encoding.UTF8.GetString(idBytes);
        }

        public static string GetIdFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            // Standard Base64 of the UTF-8 bytes with '/', '+' and '=' swapped for '!', '-' and
            // '_', so the id can sit in a URL path; GetNameFromId reverses it exactly.
            return Uri.EscapeUriString(Convert.ToBase64String(Encoding.UTF8.GetBytes(name)).Replace('/', '!').Replace('+', '-').Replace('=', '_'));
        }

        /// <summary>
        /// Returns the display name of the item.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>display name of the item</returns>
        public static string GetDisplayName(Object thirdPartyItem)
        {
            // Display name and name are the same value; see GetName for the per-type rules.
            return GetName(thirdPartyItem);
        }

        /// <summary>
        /// Returns the creation date of the item.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>creation date</returns>
        public static DateTime? GetCreationDate(Object documentumItem)
        {
            DateTime? creationDate = null;
            // Returns null unless the attribute holds a string, which also covers Cabinet and
            // Repository, since the lookup only reads Document and Folder.
            object objCreationDate = GetDocumentumItemPropertyValue(documentumItem, PROPERTY_CREATION_DATE);
            if (objCreationDate != null && objCreationDate is string)
            {
                try
                {
                    // Convert.ToDateTime parses with the current culture; text it cannot parse
                    // gives null instead of an exception.
                    creationDate = Convert.ToDateTime(objCreationDate.ToString());
                }
                catch (Exception)
                {
                    creationDate = null;
                }
            }
            else
            {
                return null;
            }

            return creationDate;
        }

        /// <summary>
        /// Returns the modified date of the item.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>modified date</returns>
        public static DateTime? GetModifiedDate(Object documentumItem)
        {
            DateTime? modifiedDate = null;
            // Same rules as GetCreationDate, applied to r_modify_date.
            object objModifiedDate = GetDocumentumItemPropertyValue(documentumItem, PROPERTY_MODIFIED_DATE);
            if (objModifiedDate != null && objModifiedDate is string)
            {
                try
                {
                    modifiedDate = Convert.ToDateTime(objModifiedDate.ToString());
                }
                catch (Exception)
                {
                    modifiedDate = null;
                }
            }
            else
            {
                return null;
            }

            return modifiedDate;
        }

        /// <summary>
        /// Returns the creator name of the item.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>creator name</returns>
        public static string GetCreatorName(Object documentumItem)
        {
            string creater = null;
            // The owner name is returned only when it is a string; otherwise the result is null.
            object objCreater = GetDocumentumItemPropertyValue(documentumItem, PROPERTY_OWNER_NAME);
            if (objCreater != null && objCreater is string)
            {
                try
                {
                    creater = objCreater.ToString();
                }
                catch (Exception)
                {
                    creater = null;
                }
            }
            else
            {
                return null;
            }

            return creater;
        }

        /// <summary>
        /// Returns the size of the file in bytes. If the item is not a file, it will return null.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>file size in bytes</returns>
        public static long? GetFileSizeInBytes(Object thirdPartyFile)
        {
            // The size comes from the Length of the primary content stream, so each call fetches
            // the content. Non-documents get null from GetReadStream.
            Stream stream = GetReadStream(thirdPartyFile);
            if (stream == null)
            {
                return null;
            }
            return stream.Length;
        }
        
        /// <summary>
        /// Returns the size of the file in bytes. If the item is not a file, it will return null.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>file size in bytes</returns>
        public static long? GetItemSizeInBytes(Object documentumItem)
        {
            // Only Document objects have a size; folders, cabinets and repositories return null
            // without any server call.
            if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Document)
            {
                return GetFileSizeInBytes(documentumItem);
            }
            return null;
        }
        
        /// <summary>
        /// Returns the name of the item.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>item name</returns>
        public static string GetName(Object thirdPartyItem)
        {
            string name = string.Empty;
            // The service root has no object name of its own and always shows as "Repositories".
            if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.HomeDoc)
                name = "Repositories";
            else if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.Repository)
                name = (thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.Repository).Name;
            else if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.PersistentObject)
            {
                var objectName = thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.PersistentObject;
                // Cabinets, folders and documents take their name from the object_name attribute;
                // when it is absent, or for any other type, the name stays empty.
                var prop = ObjectUtil.FindProperty(objectName, "object_name");

                if (prop != null)
                    name = prop.ToString();            
            }
            return name;
        }
        
        /// <summary>
        /// Returns whether or not the item is hidden or not.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>true or false</returns>
        public bool? IsHidden(Object thirdPartyItem)
        {
            // Instance method that always reports items as visible.
            return false;
        }

        /// <summary>
        /// Returns the complete URL of the item.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder or file object</param>
        /// <returns>item url</returns>
        public static string GetCompleteUrl(string serverUrl, string relativeUrl)
        {
            List<string> sAbsoluteUrl = serverUrl.Split('/').ToList();
            List<string> sRelativeUrl = relativeUrl.Split('/').ToList();
            // Union keeps only the first occurrence of each segment, so in the example the
            // repeated "a" is kept once, giving ["https:","","h","a","b"].
            List<string> sFullUrl = sAbsoluteUrl.Union(sRelativeUrl).ToList();
            StringBuilder webUrl = new StringBuilder();

            webUrl.Append(sFullUrl[0]).Append("//");
            for (int i = 1; i < sFullUrl.Count; i++)
                if (!string.IsNullOrEmpty(sFullUrl[i]))
                    webUrl.Append(sFullUrl[i]).Append('/');
            return webUrl.ToString();
        }

        public static MeldaRix.Api.Models.Folder GetRoot()
        {
            // The root carries the configured account ID both as its Id and its StreamID, under
            // the fixed path "/root".
            MeldaRix.Api.Models.Folder root = new MeldaRix.Api.Models.Folder();

            string id = GetAccountID();
            root.Id = id;
            root.Path = "/root";
            root.StreamID = id;

            return root;
        }

        /// <summary>
        /// Returns the third party folder or file objects.
        /// </summary>
        /// <param name="thirdPartyFolder">third party folder object</param>
        /// <returns>list of file and folder objects</returns>
        public static IEnumerable<Object> GetChildren(Object thirdPartyFolder)
        {
            //Initial credentials from cache.
            string username;
            string password;
            
            // Same credential flow as Get(string): cached credentials first, then a single retry
            // with the domain part stripped.
            RetrieveCredsForBasicAuth(out username, out password);

            if (username == null || password == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
            }

            RawHttpClient client = new RawHttpClient(username, password);
            try
            {
                return GetChildren(thirdPartyFolder, client);
            }
            catch (Exception)
            {
                // AddDomainToUsername set to "1" skips the retry with a stripped username.
                var addDomain = OnPremise.ReadFromConfigFile("AddDomainToUsername");
                if (addDomain == "1")
                {
                    throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");                    
                }

                username = GetCuratedUsername(username);
                if (username == null)
                {
                    throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
                }

                client = new RawHttpClient(username, password);                
                try
                {
                    return GetChildren(thirdPartyFolder, client);
                }
                catch (Exception)
                {
                    // Unlike Get, this path clears the cached credentials without logging the
                    // exception.
                    ClearCachedCredentials();
                    throw new ODataException(System.Net.HttpStatusCode.Unauthorized, "Not authorized");
                }
            }
        }

        internal static IEnumerable<Object> GetChildren(Object thirdPartyFolder, RawHttpClient client)
        {
            // Starts empty, so an unsupported item type, including Document, yields no children.
            IEnumerable<Object> items = new List<Object> { };
            // Inline asks the feed to embed each entry's content, which the Select calls below
            // return as the child objects. Links requests link relations, which GetId and
            // GetParent later read.
            FeedGetOptions feedGetOptions = new FeedGetOptions
            {
                Inline = true,
                Links = true
            };

            if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.HomeDoc)
            {
                // The service root lists repositories. This call runs before the client is
                // attached and does not attach it to the repositories it returns.
                items = (thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.HomeDoc).GetRepositories<Repository>(feedGetOptions).Entries.Select(entry => entry.Content);
            }
            else if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Repository)
            {
                (thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Repository).SetClient(client);
                var objRepo = thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Repository;

                var singleGetOptions = new SingleGetOptions
                {
                    Links = true
                };

                // Looks up the current user's home cabinet id so the filter below can still
                // include it when it is private.
                var userCabinetId = ObjectUtil.FindProperty(objRepo.GetCurrentUser(singleGetOptions).GetHomeCabinet(singleGetOptions), "r_object_id") as string;

                // Server-side filter: hidden cabinets are dropped, and private ones too, except
                // the user's own home cabinet. If the lookup above found no id, the clause
                // compares against an empty quoted value.
                feedGetOptions.Filter = String.Format("a_is_hidden ne 1 and (is_private ne 1 or r_object_id eq '{0}')", userCabinetId);
                items = objRepo.GetCabinets<Cabinet>(feedGetOptions).Entries.Select(entry => entry.Content);  
                
            }
            else if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet)
            {
                // The client is attached before the feed calls, which go through it.
                var objCabinet = thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet;
                objCabinet.SetClient(client);

                // Add folders in the list
                items = objCabinet.GetFolders<Folder>(feedGetOptions).Entries.Select(entry => entry.Content);
                //Add the documents available in the list
                items =  items.Concat( objCabinet.GetDocuments<Document>(feedGetOptions).Entries.Select(entry => entry.Content));
            }
            else if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                var objFolder = thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Folder;
                objFolder.SetClient(client);

                // Folders are listed first and documents appended after them, so callers see
                // subfolders before files.
                items = objFolder.GetFolders<Folder>(feedGetOptions).Entries.Select(entry => entry.Content);
                items = items.Concat(objFolder.GetDocuments<Document>(feedGetOptions).Entries.Select(feed => feed.Content));

            }
            // Only documents get the client here, so later content reads such as GetReadStream
            // have a client to call through.
            foreach (var child in items.Where(child => child is Emc.Documentum.Rest.Sample.Http.DataModel.Document))
                (child as Emc.Documentum.Rest.Sample.Http.DataModel.Document).SetClient(client);

            return items;

        }
        
        /// <summary>
        /// Generates encrypted MeldaRix Id for the CMIS Id given.
        /// </summary>
        /// <param name="cmis_id"></param>
        /// <returns>Base 64 encoded string</returns>
        public static string GetEncryptedSfIdFromCmisId(string cmis_id){
            // Same URL-safe Base64 encoding as GetIdFromName, without the empty check: a null
            // argument throws. The transform is reversible encoding, not encryption.
            return Uri.EscapeUriString(Convert.ToBase64String(Encoding.UTF8.GetBytes(cmis_id)).Replace('/', '!').Replace('+', '-').Replace('=', '_'));
        }
        /// <summary>
        /// Returns the ILT Id of the given encrypted MeldaRix Id.
        /// </summary>
        /// <param name="sf_id"></param>
        /// <returns></returns>
        public static string GetDecryptedCmisIdFromSfId(string sf_id){
            // Exact inverse of GetEncryptedSfIdFromCmisId: unescape, restore '/', '+' and '=',
            // decode Base64 and read as UTF-8.
            byte[] data = System.Convert.FromBase64String(Uri.UnescapeDataString(sf_id).Replace('!', '/').Replace('-', '+').Replace('_', '='));
            return Encoding.UTF8.GetString(data);
        }
        /// <summary>
        /// Upload content to a the a location specified.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parentid"></param>
        /// <param name="localfile"></param>
        /// <param name="errMessage"></param>
        /// <returns></returns>
        public static bool Upload(string fileName, string parentid, string localfile, out string errMessage, out string fileId)
        {
            var relativeUrl = string.Empty;
            var url = string.Empty;
            var type = string.Empty;
            
            LogManager.WriteLog(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("DocumentumUtility :: upload - calling savecontent"));
            // The relative URL passed on is always empty, so it only shows in SaveContent's log
            // line and its already-exists message.
            return SaveContent(localfile, fileName, parentid, relativeUrl, out errMessage, out fileId);
        }


        /// <summary>
        /// Returns the parent folder object of the third party folder or file.
        /// </summary>
        /// <param name="thirdPartyFolder">third party folder object</param>
        /// <returns>parent folder object</returns>
        public static Object GetParent(Object thirdPartyItem)
        {
            Object parentObject = null;
            var singleGetOptions = new SingleGetOptions
            {
                Links = true
            };

            if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.Repository)
            {
                var objRepo = thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.Repository;
                LogManager.WriteLog1(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("DocumentumUtility::GetParent: id={0}", objRepo.Id));
                // Takes the first link whose rel is exactly "self"; First throws when there is
                // none.
                var url = objRepo.Links.Where(link => link.Rel == "self").First().Href;
                // The parent of a repository is the service root at the same scheme and authority.
                url = new Uri(url).GetLeftPart(UriPartial.Authority) + "/dctm-rest/services";             
                parentObject = objRepo.Client.Get<HomeDoc>(url, null);
            }
            else if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet)
            {
                var objCabinet = thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet;                
                // The cabinet's self URL contains the repository URL as a prefix, which is cut out
                // below.
                var selfUrl = new Uri(objCabinet.Links.Where(link => link.Rel == "self").First().Href);
                int pos = Array.IndexOf(selfUrl.Segments, "repositories/")+2;
                string url = selfUrl.GetLeftPart(UriPartial.Authority); 
                for (int i = 0; i < pos; i++){
                    url += selfUrl.Segments[i];
                }
                LogManager.WriteLog1(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("DocumentumUtility::GetParent: cabinet name={0}", objCabinet.Name));
                parentObject = objCabinet.Client.Get<Repository>(url.TrimEnd('/'), null);
            }
            else if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                var objFolder = thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.Folder;
                LogManager.WriteLog1(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("DocumentumUtility::GetParent: folder name={0}", objFolder.Name));
                // When the parent folder reports no parent, it sits at the top level, and the
                // item's cabinet is returned in its place.
                Folder parentFolder = objFolder.GetParentFolder(singleGetOptions);
                // A null parent folder would throw here, because the result is used without a null
                // check.
                if (!parentFolder.HasParent())
                {
                    parentObject = objFolder.GetCabinet(singleGetOptions);
                }
                else
                {
                    parentObject = parentFolder;
                }
            }
            else if (thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.Document)
            {
                var objDocument = thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.Document;
                LogManager.WriteLog1(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("DocumentumUtility::GetParent: documentu name={0}", objDocument.Name));
                // Documents follow the same rule as folders: a top-level parent is replaced by the
                // document's cabinet.
                Folder parentFolder = objDocument.GetParentFolder(singleGetOptions);
                if (!parentFolder.HasParent())
                {
                    parentObject = objDocument.GetCabinet(singleGetOptions);
                }
                else
                {
                    parentObject = parentFolder;
                }
            }
            // A HomeDoc or any unknown type has no parent here and returns null.
            return parentObject;
        }

        /// <summary>
        /// Uploads a file into the given parent folder or cabinet
        /// </summary>
        /// <param name="path">Local path of file</param>
        /// <param name="fileName">Filename of upload</param>
        /// <param name="parentid"></param>
        /// <param name="relativeUrl"></param>
        /// <param name="errMessage"></param>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public static bool SaveContent(string path, string fileName, string parentid, string relativeUrl, out string errMessage, out string fileId)
        {
            var success = true;
            errMessage = null;
            fileId = null;
            LogManager.WriteLog(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("CheckInContent:: Saving Content url({0}) relativeurl({1})", parentid, relativeUrl));

            bool overwrite = false;
            bool isFilepresent = false;

            // Overwrite comes from the current request's query string, not from a parameter. Only
            // "true" in any case or "1", after trimming, turns it on; anything else means false.
            var queryString = HttpContext.Current.Request.QueryString["overwrite"];
            if (!String.IsNullOrEmpty(queryString))
            {
                queryString = queryString.Trim();
                if (queryString.ToLower().Equals("true") || queryString.Equals("1"))
                {
                    overwrite = true;
                }
            }

            isFilepresent = false;
            try
            {
                // The local file is opened before anything else, so a missing file throws, is
                // caught below and returns false with the exception message.
                using (var fileStream = new FileStream(path, FileMode.Open))
                {
                    new FileInfo(path);

                    // Resolves the target through the authenticated Get; an ODataException from a
                    // failed login is caught below like any other error.
                    Object documentumItem = Get(parentid);
                    Object importedDocument = null;
                    // Targets other than a folder or cabinet return false with errMessage still
                    // null, so callers cannot rely on a message being set.
                    if (!(documentumItem is Folder || documentumItem is Cabinet))
                    {
                        return false;
                    }

                    string mimeType = "application/octet-stream";
                    Document document = null;

                    // The existence check lists the target's children, a further authenticated
                    // round trip, and matches object_name exactly and case-sensitively.
                    isFilepresent = FetchFileIfItExists(documentumItem, fileName, out document);
                    // Non-short-circuit '&' on two bools gives the same result as '&&'. An
                    // existing file without overwrite fails with a message instead of replacing
                    // content.
                    if (!overwrite & isFilepresent)
                    {
                        LogManager.WriteLog(LogLevel.ERROR, LogMessageType.INCOMING_CALL, String.Format("SaveContent :: FileData not saved, File already exists in target path {0}", fileName));
                        errMessage = string.Format("File already exists in target path {0}", relativeUrl);
                        success = false;
                        return success;
                    }
                    
                    // Metadata for a new import: the file name becomes both the model Name and
                    // object_name, and the type is dm_document.
                    Document newDoc = new Emc.Documentum.Rest.Sample.Http.DataModel.Document
                    {
                        Name = fileName,
                        Type = "dm_document"
                    };
                    newDoc.Properties.Add("object_name", fileName);
                    newDoc.Properties.Add("r_object_type", "dm_document");
                    var baseDocument = newDoc;

                    //Detect mime-type and assign
                    mimeType = MimeMapping.GetMimeMapping(fileName);
                    // The MIME type comes from the file name's extension, with
                    // application/octet-stream as the fallback.
                    if (String.IsNullOrEmpty(mimeType))
                    {
                        mimeType = "application/octet-stream";
                    }

                    var options = new GenericOptions();
                    // The overwrite flag is also passed to the server as a query parameter.
                    options.SetQuery("overwrite", overwrite.ToString());

                    // An existing document gets new content on the same object, and its id is
                    // kept; otherwise a new document is imported into the folder or cabinet
                    // together with its content.
                    if (isFilepresent)
                    {
                        // The found document carries the parent's client, set in
                        // FetchFileIfItExists, which this call uses.
                        document.CreateContent(fileStream, mimeType, options);
                        fileId = GetId(document);
                    }
                    else
                    {
                        if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
                        {
                            importedDocument = (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Folder).ImportDocumentWithContent(baseDocument, fileStream, mimeType, options);
                        }
                        else if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet)
                        {
                            importedDocument = (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet).ImportDocumentWithContent(baseDocument, fileStream, mimeType, options);
                        }
                        // fileId is built with GetId from the returned object's self link and
                        // runtime type name.
                        fileId = GetId(importedDocument);
                    }
                    fileStream.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure — file access, authorization, the server call or encoding — ends
                // here, and the exception message goes back in errMessage.
                LogManager.WriteLog(LogLevel.ERROR, LogMessageType.INCOMING_CALL, String.Format("SaveContent:: FileName: {0} Exception thrown Message: {1} StackTrace{2}:", fileName, ex.Message, ex.StackTrace));
                errMessage = ex.Message;
                success = false;
            }

            return success;
        }

        private static  bool FetchFileIfItExists(Object parentItem, string fileName,out Document foundDoc)
        {                
            Object obj_name;

            // Lists all children through the authenticated GetChildren and takes the first
            // Document whose object_name equals fileName by ordinal comparison. Documents without
            // object_name are skipped.
            var found= GetChildren(parentItem).Where(child => child is Document).FirstOrDefault(obj => (obj as Document).Properties.TryGetValue("object_name", out obj_name) && (obj_name.ToString().Equals(fileName)));
            if (found != null)
            {

                foundDoc = found as Document;
                // Attaches the parent's client to the found document; a parent that is neither
                // Folder nor Cabinet would leave it null.
                foundDoc.SetClient(parentItem is Folder ? (parentItem as Folder).Client : parentItem is Cabinet ? (parentItem as Cabinet).Client : null);
                return true;

            }
            else
            {
                // On no match the out value is null and the result false.
                foundDoc = null;
                return false;
            }
        }
        public static bool FolderExists(Object parentItem, string folderName)
        {
            Object obj_name;

            // Same lookup as FetchFileIfItExists but for Folder children; the name match is exact
            // and case-sensitive.
            var found = GetChildren(parentItem).Where(child => child is Folder).FirstOrDefault(obj => (obj as Folder).Properties.TryGetValue("object_name", out obj_name) && (obj_name.ToString().Equals(folderName)));
            return found==null?false:true;
        }

        public static Dictionary<string,RemoteReference> SetCookiesForV1Call(string parentid, Object documentumItem, HttpRequestMessage request)
        {
            // The request must carry a "knownRoots" dictionary in its properties; the indexer
            // throws KeyNotFoundException otherwise.
            Dictionary<string, RemoteReference> roots = (Dictionary<string, RemoteReference>)request.Properties["knownRoots"];
            string id = DocumentumUtility.GetId(documentumItem);
            // A child inherits its parent's remote reference only when it has its own id, differs
            // from the parent, the parent is registered and the child is not, so the first entry
            // for an id is never replaced.
            if (!string.IsNullOrEmpty(id) && id != parentid && roots.ContainsKey(parentid) && !roots.ContainsKey(id))
            {
                RemoteReference reference = roots[parentid];
                // Changes the dictionary held in the request, so later handlers of the same
                // request see the new entry.
                roots.Add(id, reference);                
            }

            // Returns the same dictionary instance, not a copy.
            return roots; 
        }
        
        /// <summary>
        /// Verifies if the item is a folder or not.
        /// </summary>
        /// <param name="thirdPartyItem"></param>
        /// <returns>true or false</returns>
        public static bool IsFolder(Object thirdPartyItem)
        {
            // Folders and the virtual containers count as folders; of the handled types only
            // Document does not.
            return thirdPartyItem is Folder || IsVirtualFolder(thirdPartyItem);
        }

        public static bool IsVirtualFolder(Object thirdPartyItem)
        {
            // HomeDoc, Repository and Cabinet are the containers above real folders and are
            // treated as virtual here.
            return thirdPartyItem is HomeDoc || thirdPartyItem is Repository || thirdPartyItem is Cabinet;
        }

        /// <summary>
        /// Returns the url of the item.
        /// </summary>
        /// <param name="thirdPartyItem"></param>
        /// <returns></returns>
        public static Uri GetItemUri(Object item)
        {
            Uri uri = null;

            try
            {
                // Folders and cabinets use their Definition as the URI; documents fall through and
                // return null.
                if(item is Folder)
                {
                    uri = new Uri((item as Folder).Definition);
                }
                else if(item is HomeDoc)
                {
                    // The service root is identified by the URL of its repositories resource.
                    uri = new Uri((item as HomeDoc).Resources.Repositories.Href);
                }
                else if(item is Repository)
                {
                    // The repository's self link is matched case-insensitively; without one the
                    // result is null.
                    Emc.Documentum.Rest.Sample.Http.DataModel.Link link = (item as Repository).Links.Find(link1 => link1.Rel.Equals("self", StringComparison.OrdinalIgnoreCase));
                    if(link != null)
                    {
                        uri = new Uri(link.Href);
                    }
                }
                else if(item is Cabinet)
                {
                    uri = new Uri((item as Cabinet).Definition);
                }
                return uri;
            }
            catch (Exception)
            {
                // Any failure while building the URI, such as a malformed or null address, becomes
                // a 400 response.
                throw new ODataException(HttpStatusCode.BadRequest, "The Documentum Item does not have a valid URI.");
            }
        }

        public static bool? CanAddSubFolder(object thirdPartyFolder)
        {
            // Adding a subfolder is allowed only when the cabinet or folder reports update
            // permission; all other types get false.
            if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet)
            {
                return (thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet).CanUpdate();
            }
            else if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                return (thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Folder).CanUpdate();
            }
            // HomeDoc, Repository and Document cannot take subfolders.
            return false;
        }

        public static bool? CanDelete(string meldaRixItemId)
        {
            // Loads the item through the authenticated Get, so this check can fail with 401 like
            // any other lookup.
            Object documentumItem = Get(meldaRixItemId);

            // Service root, repositories and cabinets can never be deleted, whatever the server
            // permissions say.
            if (IsVirtualFolder(documentumItem))
            {
                return false;
            }

            if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                return (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Folder).CanDelete();
            }
            else if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Document)
            {
                return (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Document).CanDelete();
            }

            return false;
        }

        public static bool? CanDeleteChildren(object thirdPartyFolder)
        {
            // Children of the virtual containers cannot be deleted; for folders, documents and any
            // other type this returns true.
            return !IsVirtualFolder(thirdPartyFolder);
        }
        
        public static bool? CanDownload(object thirdPartyFolder)
        {
            // Download and view are always allowed here; permission checks are left to the server.
            return true;
        }
        
        public static bool? CanUpload(object thirdPartyFolder)
        {
            // Upload follows the same rule as CanAddSubFolder: only cabinets and folders with
            // update permission accept files.
            if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet)
            {                
                return (thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Cabinet).CanUpdate();
            }
            else if (thirdPartyFolder is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                return (thirdPartyFolder as Emc.Documentum.Rest.Sample.Http.DataModel.Folder).CanUpdate();
            }

            return false;
        }

        public static bool? CanView(object thirdPartyFolder)
        {
            return true;
        }

        public static string GetAccountID()
        {
            // The account ID is read from the AcctID setting on every call; GetRoot and
            // GetSPFolderPath rely on it.
            return OnPremise.ReadFromConfigFile("AcctID");
        }

        private static string GetExternalAddress()
        {
            // Reads the RSExtAddress setting.
            return OnPremise.ReadFromConfigFile("RSExtAddress");
        }

        #region UTILS

        public static bool isVariablePath(string path)
        {
            // Guards against null and empty before calling the two helpers, which would throw on
            // null.
            return !string.IsNullOrEmpty(path) && ((isUserNamePath(path) || isUserDomainPath(path)));
        }

        public static bool isUserNamePath(string path)
        {
            // Ordinal, case-insensitive search, so "%USERNAME%" also matches.
            return path.IndexOf(VAR_USERNAME, StringComparison.OrdinalIgnoreCase) > -1;
        }

        public static bool isUserDomainPath(string path)
        {
            return path.IndexOf(VAR_USERDOMAIN, StringComparison.OrdinalIgnoreCase) > -1;
        }

        public static void GetDecryptedPathById(string id, out string url, out string relativeUrl, out string type)
        {
            // All three outputs start empty, so callers see empty strings for any part that is not
            // found.
            url = relativeUrl = type = string.Empty;

            //Decode id
            var encodedId = OnPremise.DecodeId(id);
            // The encryption key comes from OnPremise, and the decoded id is decrypted from Base64
            // with it.
            var secureKey = OnPremise.GetEncryptionKey();

            string decryptedFolderPath = EncryptionService.Instance.DecryptFromBase64(encodedId, secureKey);
            LogManager.WriteLog1(LogLevel.OPERATION_DETAILS, LogMessageType.METHOD_BEGIN, String.Format("DocumentumUtility::GetDecryptedPathById: {0} \ndecryptedFolderPath: {1}", id, decryptedFolderPath));

            // Decryption that yields nothing means the id cannot be mapped to a path, and the call
            // ends with 404.
            if (string.IsNullOrEmpty(decryptedFolderPath))
            {
                throw new ODataException(HttpStatusCode.NotFound, "File path could not be resolved.");
            }

            var username = string.Empty;
            var userdomain = string.Empty;

            // The Windows identity is looked up only when the path contains a token.
            if (isVariablePath(decryptedFolderPath))
            {
                // Get current user and domain by current thread impersonation.
                string loggedOnUser = null;
                // The identity is read inside the scope returned by Auth.Impersonate(null), so it
                // reflects the impersonated user, and the scope is disposed right after.
                using (Auth.Impersonate(null))
                {
                    loggedOnUser = WindowsIdentity.GetCurrent().Name;
                }
                if (loggedOnUser != null)
                {
                    // A name of the form "A\B" is split at the backslash: the text before it goes
                    // into username and the text after it into userdomain.
                    var loggedOnUserParts = loggedOnUser.Split('\\');
                    if (loggedOnUserParts.Length > 0)
                    {
                        username = loggedOnUserParts[0];
                    }
                    if (loggedOnUserParts.Length > 1)
                    {
                        userdomain = loggedOnUserParts[1];
                    }
                }
            }

            // %username% is replaced with the text after the backslash; if that part is empty, the
            // call ends with 404.
            if (isUserNamePath(decryptedFolderPath))
            {
                if (String.IsNullOrEmpty(userdomain))
                {
                    throw new ODataException(HttpStatusCode.NotFound, "%username% variable in path could not be resolved.");
                }

                // The token is used as a regex pattern; it holds no regex metacharacters, so it
                // matches literally in any case.
                decryptedFolderPath = Regex.Replace(decryptedFolderPath, VAR_USERNAME, userdomain, RegexOptions.IgnoreCase);
            }

            // %userdomain% is replaced with the text before the backslash and needs that part to
            // be non-empty.
            if (isUserDomainPath(decryptedFolderPath))
            {
                if (String.IsNullOrEmpty(username))
                {
                    throw new ODataException(HttpStatusCode.NotFound, "%userdomain% variable in path could not be resolved.");
                }

                decryptedFolderPath = Regex.Replace(decryptedFolderPath, VAR_USERDOMAIN, username, RegexOptions.IgnoreCase);
            }

            // in case of Root folder, don't separate out anything.
            if (-1 != decryptedFolderPath.IndexOf("RootFolder=/", StringComparison.OrdinalIgnoreCase) ||
                -1 != decryptedFolderPath.IndexOf("RootFolder=%", StringComparison.OrdinalIgnoreCase) ||
                -1 != decryptedFolderPath.IndexOf("id=/", StringComparison.OrdinalIgnoreCase) ||
                -1 != decryptedFolderPath.IndexOf("id=%", StringComparison.OrdinalIgnoreCase))
            {
                // Paths naming a root with a literal "/" or a still-encoded "%" after
                // "RootFolder=" or "id=" are passed through whole as the URL, with no relative
                // part or type.
                url = decryptedFolderPath;
                return;
            }

            var indexOfEqual = decryptedFolderPath.IndexOf('?');
            var urlParts = decryptedFolderPath.Split('?');

            if (urlParts.Length > 0)
                url = urlParts[0];
            if (urlParts.Length > 1)
                relativeUrl = urlParts[1];
            if(urlParts.Length > 2)
                type = urlParts[2];

            if(type == "web") // web url comes in following format: lib id(264|[target]/718) and assume it is from the same site.
            {
                // new Uri throws on a URL that is not absolute, and the exception propagates to
                // the caller.
                var decodedUrl = new Uri(url);
                url = decodedUrl.GetLeftPart(UriPartial.Authority) + relativeUrl; // relativeUrl is the actual web url for this scenario
                relativeUrl = string.Empty; // reset relativeURL
            }
        }
        
        public static string GetSPFolderPath(string serverRelativeUrl)
        {
            // Builds "/root/{account}/" followed by one encrypted, encoded segment per folder.
            // Example: "/a/b/" becomes "/root/ACC/enc(a)/enc(b)/", always with a trailing slash.
            const string rootFolder = "/root";
            var accountID = GetAccountID();
            var folderPath = new StringBuilder();
            folderPath.Append(rootFolder).Append("/");
            folderPath.Append(accountID).Append("/");
            // Outer slashes are trimmed and empty segments from doubled slashes are skipped, so
            // "//a//b" yields only the segments "a" and "b".
            var folders = serverRelativeUrl.Trim('/').Split('/');
            foreach (var folder in folders)
            {
                if (!String.IsNullOrEmpty(folder))
                {
                    // The key is fetched again for every segment; each name is encrypted to Base64
                    // and then encoded for use in an id.
                    var secureKey = OnPremise.GetEncryptionKey();
                    var encodedId = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(folder, secureKey));
                    folderPath.Append(encodedId).Append('/');
                }
            }
            return folderPath.ToString();
        }

        public static string AddPathTerminate(string path)
        {
            // Adds a single slash only when missing; a null path throws.
            if (path.EndsWith("/"))
                return path;
            return path + "/";
        }        
        /// <summary>
        /// Function to retrieve credentials for translators from cache
        /// </summary>
        /// <returns></returns>
        
        public static NetworkCredential GetCredentialsFromCache()
        {
            NetworkCredential cred = null;

            // Requires the auth cookie: without it, reading Value throws instead of returning
            // null.
            string authKey =  HttpContext.Current.Request.Cookies["DocumentumConnector_AuthId"].Value;
            // Credentials are returned only when both the user and password entries are still in
            // the cache; either one missing gives null.
            if ((HttpContext.Current.Cache[authKey + "_user"] != null) &&
                (HttpContext.Current.Cache[authKey + "_pswd"] != null))
            {
                string username = HttpContext.Current.Cache[authKey + "_user"].ToString();
                // The password stays a SecureString inside the NetworkCredential instead of being
                // turned into plain text.
                System.Security.SecureString password = (System.Security.SecureString)(HttpContext.Current.Cache[authKey + "_pswd"] as System.Security.SecureString);
                cred = new System.Net.NetworkCredential(username, password);
            }
            return cred;
        }
        #endregion

        #region Documentum Utils

        public static string GetListUrl(string webUrl, string listDefaultViewUrl)
        {
            // Skips webUrl and the slash after it. Example: webUrl "/sites/a" (length 8) and list
            // URL "/sites/a/Lib/Forms/All.aspx" give startIndex 9 and the remainder
            // "Lib/Forms/All.aspx".
            int startIndex = (webUrl.Length > 1) ? (webUrl.Length + 1) : 1;

            // The list URL must start with webUrl followed by a slash; a shorter string makes
            // Substring throw.
            string wspName = listDefaultViewUrl.Substring(startIndex);

            // Only the first segment, the list folder, is kept; in the example that is "Lib".
            int index = wspName.IndexOf('/');
            if (index != -1)
            {
                wspName = wspName.Substring(0, index);
            }
            // webUrl is joined back with exactly one slash, so the example returns "/sites/a/Lib".
            wspName = ((webUrl.EndsWith("/")) ? webUrl : (webUrl + "/")) + wspName;

            return wspName;
        }
        /// <summary>
        /// Validates both file and folder names - does not allow names starting with '.' or containing invalid characters
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsValidDocumentumFileOrFoldername(string fileName)
        {
            
            //Do not allow files or folder names to start with just a ".". This is 
            //required as the API considers this to be illegal and would result in an empty URL (Documentum error: code [syntax] message[URL too short])
            if (fileName.StartsWith("."))
            {
                // A null name throws before this point, because StartsWith is called on it.
                return false;
            }
            // The operating system's invalid file name characters are combined with the extra
            // restricted set below.
            Char[] invalidChars = Path.GetInvalidFileNameChars();
            
            // These characters are rejected on top of the file system's list.
            Char[] restrictedChars = {'~','#','%','&','{','}','+','[',']'};

            invalidChars = invalidChars.Concat(restrictedChars.AsEnumerable()).ToArray<char>();

            // A single forbidden character anywhere makes the name invalid; an empty name passes
            // both checks.
            if (fileName.IndexOfAny(invalidChars) != -1)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        internal static bool RedirectionFromRoot(string cmisId)
        {
            // An id with no '|' separator is a bare URL, the same form Get resolves to the service
            // root.
            if (cmisId.Split('|').Length == 1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the data stream of the file.
        /// </summary>
        /// <param name="thirdPartyItem">third party folder object</param>
        /// <returns>stream of the file</returns>
        public static Stream GetReadStream(Object thirdPartyItem)
        {
            // Only documents have content; any other type returns null, which GetFileSizeInBytes
            // maps to a null size.
            if (!(thirdPartyItem is Emc.Documentum.Rest.Sample.Http.DataModel.Document))
            {
                return null;
            }
            var file = thirdPartyItem as Emc.Documentum.Rest.Sample.Http.DataModel.Document;
            var options = new SingleGetOptions();
            // Asks the server for a local media URL for the primary content.
            options.SetQuery("media-url-policy", "local");
            // Goes through the document's client, which GetChildren and FetchFileIfItExists
            // attach.
            ContentPart content = file.GetPrimaryContent(options);        
            return content.GetContentMediaStream();
        }

        #endregion

        public static void RetrieveCredsForBasicAuth(out string username, out string password)
        {
            // The cookie value is the cache key under which the user and password entries were
            // stored.
            var authCookie = HttpContext.Current.Request.Cookies["DocumentumConnector_AuthId"];
            if (authCookie != null)
            {
                string authKey = authCookie.Value;
                String strPassword = null;                
                try
                {
                    // A missing user entry makes ToString throw, and the catch below turns that
                    // into null credentials.
                    username = HttpContext.Current.Cache.Get(authKey + "_user").ToString();
                    // The SecureString password is copied into an unmanaged BSTR so it can be read
                    // as a plain string for basic auth.
                    IntPtr bstr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR((SecureString)(HttpContext.Current.Cache.Get(authKey + "_pswd")));
                    try
                    {
                        strPassword = System.Runtime.InteropServices.Marshal.PtrToStringUni(bstr);
                    }
                    finally
                    {
                        // The BSTR is zeroed and freed even if the copy fails, so no unmanaged
                        // copy of the password is left behind.
                        System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(bstr);
                    }
                    password = strPassword;
                }
                catch(Exception)
                {
                    // Any failure sets both outputs to null; callers treat that as unauthorized.
                    password = null;
                    username = null;
                }
            }
            else
            {
                // Without the cookie both outputs are null, which callers also turn into a 401.
                username = null;
                password = null;
            }
        }

        private static List<Item> EnumerateRepositoryRootFolder(string serverUrl, string p)
    {
        // Always returns an empty list and ignores both arguments.
        return new List<Item>();
    }

    internal static bool IsRepositoriesFolder(string cmisId)
    {
        // True when any '|' segment is exactly "Repositories", compared case-sensitively.
        return cmisId.Split('|').Contains("Repositories");
    }
        
    internal static bool IsRepository(string cmisId)
    {
        // True when any '|' segment is exactly "Repository"; "Repositories" does not count.
        return cmisId.Split('|').Contains("Repository");
    }
                
        internal static string GetCmisIdForItem(string sfId)
        {
            // Returns the last '|' segment; an id without a separator is returned whole.
            var parts = sfId.Split('|');
            return parts[parts.Length - 1];
        }

        internal static string GetId(Object documentumItem)
        {
            string urlOfItem = null;
            // The service root's id is only the scheme and authority of its About link, with no
            // type suffix, which Get resolves back to "/dctm-rest/services".
            if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.HomeDoc)
            {
                urlOfItem = (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.HomeDoc).Resources.About.Href;
                urlOfItem = new Uri(urlOfItem).GetLeftPart(UriPartial.Authority); 
            }else if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Linkable){
                urlOfItem = new Uri((documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Linkable).Links.Where(link => link.Rel == "self").First().Href).GetLeftPart(UriPartial.Path);
                urlOfItem = string.Format("{0}|{1}", urlOfItem, documentumItem.GetType().Name);
            }
            // Items that are neither HomeDoc nor Linkable leave the URL null, and GetIdFromName
            // returns an empty id.
            return GetIdFromName(urlOfItem);
        }

        internal static string PurgeBlackListContentFromPath(string path)
        {
            // Returns the path unchanged.
            return path;
        }

        internal static object GetDocumentumItemPropertyValue(Object documentumItem, string propertyName)
        {
            object propertyValue = null;
            // Only Document and Folder are read; Cabinet, Repository and HomeDoc give null, so
            // their dates and owner are reported as null.
            if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Document)
            {
                propertyValue = ObjectUtil.FindProperty(documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Document, propertyName);
            }
            if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                propertyValue = ObjectUtil.FindProperty(documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Folder, propertyName);
            }
            return propertyValue;
        }
    }
}

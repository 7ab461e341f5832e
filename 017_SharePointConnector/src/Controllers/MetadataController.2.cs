using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Microsoft.SharePoint.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Caching;
using SharePointConnector.Util;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class MetadataController : ApiController
    {
        protected SharePointSerializer ss = SharePointSerializer.GetInstance();
        readonly ItemsController itemController = new ItemsController();
        private static readonly ICacheProvider metadataCache = InMemoryCacheProvider.Instance;
        private static readonly List<MeldaRix.Api.Models.Metadata> EmptyResult = new List<MeldaRix.Api.Models.Metadata>();

        /// <summary>
        /// Maps each navigation property this controller serves to the entity set it returns; all
        /// three yield Metadata feeds.
        /// </summary>
        public static IDictionary<string, string> GetNavigationProperties()
        {
            var properties = new Dictionary<string, string>
            {
                {"FolderProperties", "Metadata"},
                {"ColumnValues", "Metadata"},
                {"ContentTypes", "Metadata"}
            };
            return properties;
        }

        [AcceptVerbs("POST")]
        [WriteEnabled]
        public MeldaRix.Api.Models.Item BulkCreate(string grandparentid, [FromBody] MeldaRix.Api.Models.Metadata[] metadataList)
        {
            // If no metadata is in the request message, we send Internal Server Error and not bad request, as the middle ware mis-intrepets bad reqest
            if (metadataList == null || !metadataList.Any())
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "No SharePoint tags found in the request");
            }

            var spObject = SharePointUtility.GetSharePointObject(grandparentid);
            // If the item is a folder or web, we do not support tagging at the moment. 
            if (SharePointUtility.isWeb(spObject) || SharePointUtility.isFolder(spObject))
            {
                throw new ODataException(HttpStatusCode.NotImplemented,
                    "SharePoint tagging is not supported for SharePoint Web and Folder items."); 
            }
            
            // Only reached once web and folder objects have been rejected above, so the object is
            // treated as a file from here on.
            var file = (File)spObject;
            if(!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(file))
            {
                throw new ODataException(HttpStatusCode.MethodNotAllowed,
                    "Curent SharePoint version does not support Metadata tagging.");
            }

            var itemUrl = file.ServerRelativeUrl;
            var clientContext = spObject.Context as ClientContext;

            // get the list item to which to tag
            var listItem = SharePointUtility.GetListItem(clientContext, itemUrl);
            var metadataDictionary = new Dictionary<string, string>();

            foreach (var metadataEntity in metadataList)
            {
                // Dictionary.Add throws on a repeated key, so a request carrying the same tag name
                // twice fails here before anything is written.
                metadataDictionary.Add(metadataEntity.Name, metadataEntity.Value);
            }

            // tag the list item
            SharePointUtility.AddOrUpdateTag(clientContext, listItem, metadataDictionary);
            // Every cache key built from this id as a prefix is dropped after tagging, so later
            // reads fetch fresh values instead of ones cached before the change.
            metadataCache.RemoveKeysWithPrefix(grandparentid);

            // Update the file information, as if this item was selected from SP-ComposeView.
            var updatedObject = SharePointUtility.GetSharePointObject(grandparentid);
            return (MeldaRix.Api.Models.Item)ss.ToOData(updatedObject);
        }

        [AcceptVerbs("GET")]
        [ReadEnabled]
        public ODataFeed<MeldaRix.Api.Models.Metadata> GetColumnValues(string grandparentid, string propertyName)
        {
            // if property name is not given, return an exception.  
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Property Name cannot be null or empty.");
            }

            // The key holds both the item id and the column name, so each column of each item is
            // cached apart, e.g. "ColumnValues_abc_Status".
            var cacheKey = $"ColumnValues_{grandparentid}_{propertyName}";

            var res = metadataCache.Get<ODataFeed<MeldaRix.Api.Models.Metadata>>(cacheKey);
            if (res != null) return res;

            // The list is resolved only on a cache miss, so a cached feed is returned without
            // reaching the server at all.
            var list = GetSharePointListFromCache(grandparentid);

            if(!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(list))
            {
                return new ODataFeed<MeldaRix.Api.Models.Metadata>(EmptyResult);
            }

            var fieldObject = SharePointUtility.GetFieldObjectForColumn(list, propertyName);

            if (fieldObject == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, $"The given column {propertyName} cannot be found.");
            }

            var context = new ODataContext(HttpContext.Current.Request.Url);

            // If we've reached this far in the execution, then send the 
            // list of columns/fields back to be displayed to the user.
            res = new ODataFeed<MeldaRix.Api.Models.Metadata>(
                MetadataComposer.CreateMetadataList(
                    listFieldCollection: SharePointUtility.GetAllValuesForGivenField(list.Context as ClientContext, fieldObject),
                    columnDisplayName: propertyName,
                    context: context),
                "Metadata",
                context);

            // Stored without an explicit lifetime, unlike content types and properties, so the
            // provider's default expiry applies.
            metadataCache.Set(cacheKey, res);
            return res;
        }

        [AcceptVerbs("GET")]
        [ReadEnabled]
        public ODataFeed<MeldaRix.Api.Models.Metadata> GetContentTypes(string grandparentid)
        {
            var list = GetSharePointListFromCache(grandparentid);

            // Here the version check runs before the cache lookup, so an unsupported server always
            // yields an empty feed even if a feed is cached.
            if (!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(list))
            {
                return new ODataFeed<MeldaRix.Api.Models.Metadata>(EmptyResult);
            }

            var cacheKey = $"ContentTypes_{grandparentid}";

            var res = metadataCache.Get<ODataFeed<MeldaRix.Api.Models.Metadata>>(cacheKey);
            if (res != null) return res;

            var contentTypeNames = SharePointUtility.GetContentTypesForGivenList(list).Select(type => type.Name);

            var context = new ODataContext(HttpContext.Current.Request.Url);

            // If we've reached this far in the execution, then send the 
            // list of content types back to be displayed to the user.
            res = new ODataFeed<MeldaRix.Api.Models.Metadata>(
                MetadataComposer.CreateMetadataList(contentTypeNames, "ContentType", context),
                "Metadata",
                context);

            // content types will not change often, hence we can cache this list for a longer duration, like 5 mins
            metadataCache.Set(cacheKey, res, TimeSpan.FromMinutes(5));
            
            return res;
        }

        /// <summary>
        /// Gets the folder properties, called during the second step of tagging, that is, fetching 
        /// the SharePoint property set defined for a given library (and folder type).
        /// </summary>
        /// <param name="grandparentid">ID of the SharePoint item whose properties are being requested</param>
        /// <param name="contentTypeName">Content type selected by the user.</param>
        /// <param name="mandatoryFieldsOnly"> True - to returns properties marked compulsory by the SharePoint library</param>
        /// <returns></returns>
        [AcceptVerbs("GET")]
        [ReadEnabled]
        public ODataFeed<MetadataTag> GetFolderProperties(string grandparentid, string contentTypeName, bool mandatoryFieldsOnly = false)
        {
            ODataFeed<MetadataTag> mandatoryFieldsFeed = null, selectedPropsFeed = null;

            // The mandatory key extends the full key with a suffix, e.g. "abc_Invoice" and
            // "abc_Invoice_RequiredFields"; both begin with the item id, so tagging that item
            // clears them too.
            var cacheKeyAll = $"{grandparentid}_{contentTypeName}";
            var cacheKeyMandatory = $"{cacheKeyAll}_RequiredFields";

            // if content type name is not given, return an exception.  
            if (string.IsNullOrEmpty(contentTypeName))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Content Type Name cannot be null or empty.");
            }

            // One fetch below fills both keys, so a later call with the other flag value is served
            // from the cache.
            var cacheKey = mandatoryFieldsOnly ? cacheKeyMandatory : cacheKeyAll;

            var res = metadataCache.Get<ODataFeed<MetadataTag>>(cacheKey);
            if (res != null) return res;

            var list = GetSharePointListFromCache(grandparentid);

            if (!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(list))
            {
                return new ODataFeed<MetadataTag>(new List<MetadataTag>());
            }

            // fetch all fields for the given list/library, if it returns a valid list of fields, convert it into a MetadataTag feed. 
            var fieldsList = SharePointUtility.GetAllPropertiesForGivenList(list, contentTypeName);

            // When the list has no fields, both feeds stay null, nothing is cached, and the method
            // returns null instead of an empty feed.
            if (fieldsList != null && fieldsList.Any())
            {
                // Required fields are a subset of the full list, filtered in memory so the server
                // is asked only once.
                var requiredFields = fieldsList.Where(field => field.Required).ToList();

                mandatoryFieldsFeed = ConvertListToOdataFeed(requiredFields, "MetadataTag");
                // properties will not change often, hence we can cache this list for a longer duration, like 5 mins
                metadataCache.Set(cacheKeyMandatory, mandatoryFieldsFeed, TimeSpan.FromMinutes(5));

                selectedPropsFeed = ConvertListToOdataFeed(fieldsList, "MetadataTag");
                // properties will not change often, hence we can cache this list for a longer duration, like 5 mins
                metadataCache.Set(cacheKeyAll, selectedPropsFeed, TimeSpan.FromMinutes(5));
            }

            // return the mandatory fields or all the properties based on mandatoryFieldsOnly flag
            return mandatoryFieldsOnly ? mandatoryFieldsFeed : selectedPropsFeed;
        }

        /// <summary>
        /// Converts the set of columns/fields/properties that need to be set as metadata for the given SharePoint item/folder into a collection of MetadataTags.
        /// </summary>
        /// <remarks>This method will allow us to consolidate the conversions so we are not mixing and matching creation methods.</remarks>
        private ODataFeed<MetadataTag> ConvertListToOdataFeed(List<Field> spFieldCollection, string entitySet)
        {
            // All tags share one context built from the current request URL, so this needs an
            // active HTTP request.
            var odataTagList = new List<MetadataTag>();
            var context = new ODataContext(HttpContext.Current.Request.Url);

            foreach (var field in spFieldCollection)
            {
                MeldaRix.Api.Models.MetadataTag tag = MetadataComposer.ComposeMetadataTagFromSharePointField(field);
                tag.Context = context;

                odataTagList.Add(tag);
            }

            return new ODataFeed<MetadataTag>(odataTagList, "MetadataTag", context);
        }

        private List GetSharePointListFromCache(string grandparentid)
        {
            var cacheKey = $"SharePointId_{grandparentid}";
            // The list object is cached under its own key for five minutes and the lifetime is
            // renewed on every call, hits included.
            var list = metadataCache.Get<List>(cacheKey);
            if(list == null)
            {
                list = SharePointUtility.GetList(grandparentid);
            }
            // Throws NotFound when the id resolves to no list, so callers never receive null.
            if (list == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "SharePoint item with given id cannot be found.");
            }
            metadataCache.Set(cacheKey, list, TimeSpan.FromMinutes(5));

            return list;
        }
    }
}

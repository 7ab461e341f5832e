using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.Hosting;
using System.Web.Hosting;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.StorageCenter.Common.MeldaRixSDK;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.SearchWebServiceProxy;
using SharePointConnector.Uploaders;
using SharePointConnector.Util;
using File = Microsoft.SharePoint.Client.File;
using Folder = Microsoft.SharePoint.Client.Folder;
using Exception = System.Exception;
using HttpStatusCode = System.Net.HttpStatusCode;
using ItemsController = SharePointConnector.Controllers.ItemsController;

namespace SharePointConnector.Controllers
{
	/// <summary>
	/// MetadataController controller class
	/// This defines methods that can be queried by the MeldaRix
	/// platform and exposes the results back to the user
	/// </summary>
	[CustomAuthorize]
	[SetSessionCookie(enable: false)]
	public class MetadataController : ApiController
	{
		/// <summary>
		/// One cache instance shared by every request; each method builds its keys with its own
		/// prefix to keep entries apart.
		/// </summary>
		private static readonly ICacheProvider metadataCache = InMemoryCacheProvider.Instance;
		private static readonly List<Metadata> EmptyResult = new List<Metadata>();
		protected SharePointSerializer ss = SharePointSerializer.GetInstance();
		private readonly ItemsController itemController = new ItemsController();

		/// <summary>
		/// GetNavigationProperties
		/// </summary>
		/// <returns></returns>
		public static IDictionary<string, string> GetNavigationProperties()
		{
			return new Dictionary<string, string>
			{
				{ "FolderProperties", "Metadata" },
				{ "ColumnValues", "Metadata" },
				{ "ContentTypes", "Metadata" }
			};
		}

		#region Methods
		#region Public Methods
		/// <summary>
		/// BulkCreate Method
		/// Posts a list of one or many metadata records
		/// @example POST /sf/v3/Metadata/ListItemId?grandparentid={listid}
		/// </summary>
		/// <param name="grandparentid">Grand Parent ID</param>
		/// <param name="metadataList">List of Metadata records</param>		
		/// <returns></returns>
		[AcceptVerbs("POST")]
		[WriteEnabled]
		public Item BulkCreate(string grandparentid, [FromBody] Metadata[] metadataList)
		{
			// A null or empty body is rejected before any SharePoint lookup is made.
			if (metadataList == null || !metadataList.Any())
			{
				throw new ODataException(HttpStatusCode.InternalServerError, "No SharePoint tags found in the request");
			}

			var currentSharePointObject = SharePointUtility.GetSharePointObject(grandparentid);

			// Only files can be tagged, so webs and folders are rejected before the cast below.
			if (SharePointUtility.isWeb(currentSharePointObject) || SharePointUtility.isFolder(currentSharePointObject))
			{
				throw new ODataException(HttpStatusCode.NotImplemented,
						"SharePoint tagging is not supported for SharePoint Web and Folder items.");
			}

			// Any object that is neither a web nor a folder is taken to be a File here; any other
			// type would fail this cast.
			var currentSharePointFile = (File)currentSharePointObject;

			if (!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(currentSharePointFile))
			{
				throw new ODataException(HttpStatusCode.MethodNotAllowed, "Curent SharePoint version does not support Metadata tagging.");
			}

			var serverRelativeUrl = currentSharePointFile.ServerRelativeUrl;
			var clientContext = currentSharePointObject.Context as ClientContext;
			var currentFile = SharePointUtility.GetListItem(clientContext, serverRelativeUrl);

			//Form SharePoint tags
			var metadataCollection = new Dictionary<string, string>();
			foreach (var sfTag in metadataList)
			{
				// Dictionary.Add throws on a repeated or null Name, so each tag name may appear
				// once per request.
				metadataCollection.Add(sfTag.Name, sfTag.Value);
			}
			SharePointUtility.AddOrUpdateTag(clientContext, currentFile, metadataCollection);

			//Invalidate cache after posting data. User might want to get updated data afterwards.
			metadataCache.RemoveKeysWithPrefix(grandparentid);

			// The item is read again so the returned OData item carries the values just written.
			return this.ss.ToOData(SharePointUtility.GetSharePointObject(grandparentid));
		}

		/// <summary>
		/// GetColumnValues Method
		/// @example GET /sf/v3/Metadata/{Id}/ColumnValues
		/// </summary>
		/// <param name="grandparentid">Grand Parent ID.</param>
		/// <param name="propertyName">PropertyName is the name of column for which values have to be retrieved. This can be internal or displayable name.</param>
		/// <returns>Metadata ODataFeed</returns>
		[AcceptVerbs("GET")]
		[ReadEnabled]
		public ODataFeed<Metadata> GetColumnValues(string grandparentid, string propertyName)
		{
			if (string.IsNullOrEmpty(propertyName))
			{
				throw new ODataException(HttpStatusCode.BadRequest, "Property Name cannot be null or empty.");
			}

			// Key for id "abc" and column "Status" is "ColumnValues_abc_Status"; the same column
			// asked by display and internal name is cached twice.
			var columnValuesCacheKey = "ColumnValues_" + grandparentid + "_" + propertyName;

			//Check if there is value for particular column cached for given Id.
			var cachedColumnValue = metadataCache.Get<ODataFeed<Metadata>>(columnValuesCacheKey);

			if (cachedColumnValue != null)
			{
				return cachedColumnValue;
			}

			var currentSharePointlist = GetSharePointListFromCache(grandparentid);

			// An unsupported version gives an empty feed here, while BulkCreate answers 405 for
			// the same case.
			if (!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(currentSharePointlist))
			{
				// EmptyResult is one static list shared by every such response, so nothing may add
				// to it.
				return new ODataFeed<Metadata>(EmptyResult, "Feed");
			}

			var fieldObj = SharePointUtility.GetFieldObjectForColumn(currentSharePointlist, propertyName);

			if (fieldObj == null)
			{
				throw new ODataException(HttpStatusCode.NotFound, $"The given column {propertyName} cannot be found.");
			}

			// Needs HttpContext.Current; the request URL is the base for the links in the feed.
			var feedContext = new ODataContext(HttpContext.Current.Request.Url);

			cachedColumnValue = new ODataFeed<Metadata>(
				MetadataComposer.CreateMetadataList(
					SharePointUtility.GetAllValuesForGivenField(currentSharePointlist.Context as ClientContext, fieldObj), propertyName, feedContext),
					"Metadata", feedContext);

			//Cache column values
			metadataCache.Set(columnValuesCacheKey, cachedColumnValue);

			return cachedColumnValue;
		}

		/// <summary>
		/// GetContentTypes Method
		/// Returns ODataFeed of content types in the SharePoint List.
		/// @example GET /sf/v3/Metadata/{Id}/ContentTypes
		/// </summary>
		/// <param name="grandparentid">grandparent id is SharePoint list id.</param>
		/// <returns></returns>
		[AcceptVerbs("GET")]
		[ReadEnabled]
		public ODataFeed<Metadata> GetContentTypes(string grandparentid)
		{
			// The list is looked up before the content-type cache is checked, so even a cached
			// answer costs a list lookup.
			var currentSharePointlist = GetSharePointListFromCache(grandparentid);

			if (!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(currentSharePointlist))
			{
				return new ODataFeed<Metadata>(EmptyResult, "Feed");
			}

			// Id "abc" gives "ContentTypes_abc"; entries live five minutes.
			var contentTypesCacheKey = "ContentTypes_" + grandparentid;

			//Check if there are content types cached for given Id.
			var cachedColumnValue = metadataCache.Get<ODataFeed<Metadata>>(contentTypesCacheKey);

			if (cachedColumnValue != null)
			{
				return cachedColumnValue;
			}

			var contentTypeCollection = SharePointUtility.GetContentTypesForGivenList(currentSharePointlist).Select(type => type.Name);
			var feedContext = new ODataContext(HttpContext.Current.Request.Url);

			cachedColumnValue = new ODataFeed<Metadata>(
				MetadataComposer.CreateMetadataList(contentTypeCollection, "ContentType", feedContext),
				"Metadata", feedContext);

			//Cache content types
			metadataCache.Set(contentTypesCacheKey, cachedColumnValue, TimeSpan.FromMinutes(5));

			return cachedColumnValue;
		}

		/// <summary>
		/// GetFolderProperties Method
		/// Returns the columns in the SharePoint List collection.
		/// @example GET /sf/v3/Metadata/{Id}/FolderProperties?contentTypeName={contentTypeName}
		/// </summary>
		/// <param name="grandparentid">grandparent id is SharePoint list id.</param>
		/// <param name="contentTypeName">content type name.</param>
		/// <param name="mandatoryFieldsOnly">gather list of mandatory fields only.</param>
		/// <returns></returns>
		[AcceptVerbs("GET")]
		[ReadEnabled]
		public ODataFeed<MetadataTag> GetFolderProperties(string grandparentid, string contentTypeName, bool mandatoryFieldsOnly = false)
		{
			// Both stay null when the content type has no fields, so the method then returns null
			// and caches nothing.
			ODataFeed<MetadataTag> mandatoryFields = null;
			ODataFeed<MetadataTag> allFields = null;

			// Id "abc" and type "Document" give "abc_Document" and "abc_Document_RequiredFields".
			var cachePrefix = grandparentid + "_" + contentTypeName;
			var mandatoryFieldsKey = cachePrefix + "_RequiredFields";

			if (string.IsNullOrEmpty(contentTypeName))
			{
				throw new ODataException(HttpStatusCode.BadRequest, "Content Type Name cannot be null or empty.");
			}

			// The flag picks which of the two cached feeds is read.
			var cacheKey = mandatoryFieldsOnly ? mandatoryFieldsKey : cachePrefix;

			//Check if there is value for particular contentTypeName cached for given Id.
			var cachedTagCollection = metadataCache.Get<ODataFeed<MetadataTag>>(cacheKey);

			if (cachedTagCollection != null)
			{
				return cachedTagCollection;
			}

			var currentSharePointlist = GetSharePointListFromCache(grandparentid);

			if (!SharePointUtility.DoesSharePointVersionSupportMetadataTagging(currentSharePointlist))
			{
				return new ODataFeed<MetadataTag>(new List<MetadataTag>(), "Feed");
			}

			var spFieldCollection = SharePointUtility.GetAllPropertiesForGivenList(currentSharePointlist, contentTypeName);

			// Both feeds are built and cached from one fetch, so a later call with either flag
			// value is a cache hit.
			if (spFieldCollection != null && spFieldCollection.Any())
			{
				//Get mandatory fields
				var mandatoryFieldCollection = spFieldCollection.Where(field => field.Required).ToList();

				mandatoryFields = ConvertListToOdataFeed(mandatoryFieldCollection, "MetadataTag");

				//Cache fields
				metadataCache.Set(mandatoryFieldsKey, mandatoryFields, TimeSpan.FromMinutes(5));

				allFields = ConvertListToOdataFeed(spFieldCollection, "MetadataTag");

				//Cache fields
				metadataCache.Set(cachePrefix, allFields, TimeSpan.FromMinutes(5));
			}

			return mandatoryFieldsOnly ? mandatoryFields : allFields;
		}

		/// <summary>
		/// Every tag shares the context of the current request, so this needs HttpContext.Current.
		/// </summary>
		private ODataFeed<MetadataTag> ConvertListToOdataFeed(List<Field> spFieldCollection, string entitySet)
		{
			var fieldCollection = new List<MetadataTag>();
			var feedContext = new ODataContext(HttpContext.Current.Request.Url);

			foreach (var spField in spFieldCollection)
			{
				var sfMetadataTag = MetadataComposer.ComposeMetadataTagFromSharePointField(spField);
				sfMetadataTag.Context = feedContext;
				fieldCollection.Add(sfMetadataTag);
			}

			return new ODataFeed<MetadataTag>(fieldCollection, "MetadataTag", feedContext);
		}

		/// <summary>
		/// Each call re-stores the list for five minutes, even on a hit, so a list in steady use
		/// stays cached; an unknown id gives 404.
		/// </summary>
		private List GetSharePointListFromCache(string grandparentid)
		{
			var spListCacheKey = "SharePointId_" + grandparentid;
			var currentSharePointlist = metadataCache.Get<List>(spListCacheKey);

			if (currentSharePointlist == null)
			{
				currentSharePointlist = SharePointUtility.GetList(grandparentid);
			}

			if (currentSharePointlist == null)
			{
				throw new ODataException(HttpStatusCode.NotFound, "SharePoint item with given id cannot be found.");
			}

			//Cache SharePoint list
			metadataCache.Set(spListCacheKey, currentSharePointlist, TimeSpan.FromMinutes(5));

			return currentSharePointlist;
		}
		#endregion
		#endregion
	}
}

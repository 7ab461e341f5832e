/*
 * Serves WOPI container requests on top of the storage API: it creates child folders or files,
 * deletes and renames folders, and lists a folder's children or its ancestors. Each call turns the
 * container's zone into a full zone id with Utils.GetCompleteZoneId, calls ApiHelper, and maps the
 * result or an ODataException's message text to a WopiResponse status code such as 200, 400, 404,
 * 409 or 500. URLs handed back to the client take the form
 * "<endpoint>/WopiServer/wopi/containers/<StreamID>?access_token=<token>" (or ".../files/...").
 * Tokens come from the one IAccessTokenGenerator that the constructor creates. File creation is
 * passed on to FileService.
 */
using log4net;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using ItemInfo = MeldaRix.Storage.Wopi.Models.OfficeModels.ItemInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Services
{
    public class ContainerService
    {
        // this will be initialized by constructor
        private readonly IAccessTokenGenerator _tokenGenerator;

        // this will be initialized by constructor
        private readonly IAccessTokenGeneratorFactory _tokenGeneratorFactory;
        /// <summary>
        /// meldaRixUrl is overwritten by each enumerate call, so one instance shared across
        /// concurrent requests can see another request's value.
        /// </summary>
        private Utils utils;
        private string meldaRixUrl;

        //managed internally
        private FileService fileService;

        /// <summary>
        /// One ApiHelper serves every operation of this instance, and because the field is public,
        /// outside code can reach the same client.
        /// </summary>
        public readonly ApiHelper apiHelper;

        // this will be initialized by constructor
        private readonly IConfig _config;

        /// <summary>
        /// The factory is used only here, so every token this service issues comes from the same
        /// generator. FileService receives only the config.
        /// </summary>
        public ContainerService(IConfig config)
        {
            _config = config;
            _tokenGeneratorFactory = new AccessTokenGeneratorFactory(_config);
            _tokenGenerator = _tokenGeneratorFactory.Create();
            this.utils = new Utils(_config);
            fileService = new FileService(_config, null, null, null);
            this.apiHelper = new ApiHelper(_config);
        }

        /// <summary>
        /// Chooses the action by an exact, case-sensitive match on the operation string. Container
        /// creation stays in this class, while file creation goes to FileService together with the
        /// parent's owner, subdomain, zone and endpoint.
        /// </summary>
        public async Task<WopiResponse> CreateChildItem(Stream inputStream, string streamId, string logId, string operation, BaseContainerInfo parentContainerInfo, string requestedName, bool overwriteRelativeTarget, bool relativeMode)
        {
            Log.DebugFormat("CreateChildItem() called for streamId: {0}, operation: {1}, requestedName: {2}, relativeMode: {3}, overwriteRelativeTarget: {4}", streamId, operation, requestedName, relativeMode, overwriteRelativeTarget);
            // The name is re-encoded before dispatch, so the duplicate check, the folder create
            // and FileService all see the encoded form.
            requestedName = utils.GetUtf8EncodedString(streamId, logId, requestedName);

            switch (operation)
            {
                case "CREATE_CHILD_CONTAINER":
                    return await CreateChildContainerAsync(streamId, parentContainerInfo.MeldaRixUrl, requestedName, parentContainerInfo, relativeMode);

                case "CREATE_CHILD_FILE":
                    return await fileService.CreateChildFile(inputStream, streamId, parentContainerInfo.MeldaRixUrl, requestedName,
                        relativeMode, overwriteRelativeTarget, parentContainerInfo.FolderName, streamId, parentContainerInfo.OwnerId, parentContainerInfo.MeldaRixSubDomain, parentContainerInfo.ZoneId, parentContainerInfo.WopiEndpoint, logId);

                // Any other operation string returns null rather than a WopiResponse, so the
                // caller must handle a null result.
                default: return null;
            }
        }

        /// <summary>
        /// Creates a folder under the parent. It returns 200 with container details, 409 when the
        /// API reports a name clash, 400 for other OData errors and 500 for anything else; in the
        /// error cases ExceptionMessage carries the exception text.
        /// </summary>
        private async Task<WopiResponse> CreateChildContainerAsync(string streamId, string meldaRixUrl, string requestedName, BaseContainerInfo parentContainerInfo, bool relativeMode)
        {
            var response = new WopiResponse();
            string zoneId = this.utils.GetCompleteZoneId(parentContainerInfo.ZoneId, null);
            try
            {
                // The duplicate check runs only outside relative mode. In relative mode a clashing
                // name goes straight to CreateFolderAsync and comes back through the 409 branch
                // below.
                if (!relativeMode)
                {
                    // find a potential match for requestedName and auto-insert "-<UniversalDateTimeTicks>"
                    Item matchingChild = (await apiHelper.EnumerateChildrenAsync(streamId, meldaRixUrl, zoneId, parentContainerInfo.OwnerId)).FirstOrDefault(x => (x.Name.Equals(requestedName)));
                    // The match is on Name with case-sensitive Equals. On a hit, "Reports" becomes
                    // "Reports-" followed by the current UTC tick count. The lookup and the create
                    // are separate API calls, so a folder with the new name can still appear in
                    // between.
                    if (matchingChild != null)
                    {
                        Log.DebugFormat("Folder with requested name already exists in SF. ParentFolderId: {0}, ExistingFolderId: {1}, RequestedName: {2}", streamId, matchingChild.StreamID, requestedName);

                        // NOTE: there is no clean way to determine if the ".docx" extension of the original requestedName was removed
                        // somewhere in the routing so we just ignore it here and don't try to cleanly reappend it (since it is basically inert)
                        requestedName = requestedName + "-" + DateTime.Now.ToUniversalTime().Ticks;

                        Log.InfoFormat("CreateChildContainer streamId: {0}, new-name: {1}", streamId, requestedName);
                    }
                }

                // CreateFolderAsync returns a Folder, which CreateChildContainerResponse accepts
                // as an Item.
                Folder newFolder = await apiHelper.CreateFolderAsync(streamId, requestedName, meldaRixUrl, zoneId, parentContainerInfo.OwnerId);

                Log.DebugFormat("New Folder created. StreamId: {0}, FolderId: {1}, FolderName: {2}", streamId, newFolder.Id, newFolder.Name);

                // If no access token can be made, containerDetails is null; the status below is
                // still set to OK.
                ContainerDetails containerDetails = CreateChildContainerResponse(streamId, newFolder, parentContainerInfo);

                response.StatusCode = HttpStatusCode.OK;
                response.ContainerDetails = containerDetails;

                return response;
            }
            catch (ODataException oDataException)
            {
                // The test is a substring match on the message, including its leading space, so a
                // change in the API's wording moves this case to the 400 branch.
                if (oDataException.Message.Contains(" A folder with this name already exists"))
                {
                    Log.ErrorFormat("A folder with this name already exists in MeldaRix for streamId: {0}. Returning CONFLICT. RequestedName: {1}, \nException is {2}", streamId, requestedName, oDataException.ToString());
                    response.ExceptionMessage = oDataException.Message;
                    response.StatusCode = HttpStatusCode.Conflict;
                    return response;
                }
                else
                {
                    Log.ErrorFormat("OData exception thrown for streamId: {0}. Returning BAD REQUEST. RequestedName: {1}, \nException is {2}", streamId, requestedName, oDataException.ToString());
                    response.ExceptionMessage = oDataException.Message;
                    response.StatusCode = HttpStatusCode.BadRequest;
                    return response;
                }
            }
            catch (Exception ex)
            {
                // ODataException is caught by the clause above, so only other exception types
                // arrive here.
                Log.ErrorFormat("Exception thrown in CreateChildContainer() for streamId: {0}. Returning ServerError. \nException is {1}", streamId, ex.ToString());
                response.ExceptionMessage = ex.Message;
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        /// <summary>
        /// Builds the pointer and the info for a newly created folder. The pointer URL combines the
        /// parent's WOPI endpoint with trailing slashes or backslashes removed, the new folder's
        /// StreamID, and a fresh token. For example, endpoint "E/" gives
        /// "E/WopiServer/wopi/containers/&lt;StreamID&gt;?access_token=&lt;token&gt;". Returns null
        /// when the token is null or empty.
        /// </summary>
        public ContainerDetails CreateChildContainerResponse(string streamId, Item newFolder, BaseContainerInfo parentBasecontainerInfo)
        {
            string accessToken = GetContainerAccessToken(streamId, newFolder.Name, parentBasecontainerInfo);

            if (string.IsNullOrEmpty(accessToken))
            {
                return null;
            }

            string url = string.Format("{0}/WopiServer/wopi/containers/{1}?access_token={2}",
                                        parentBasecontainerInfo.WopiEndpoint.TrimEnd('\\', '/'),
                                       newFolder.StreamID,
                                        accessToken);

            var itemInfo = new ItemInfo()
            {
                Name = newFolder.Name,
                Url = url
            };

            // The four permission flags are copied unchanged from the parent, and HostUrl is the
            // parent's account URL.
            var containerInfo = new WopiContainer()
            {
                HostUrl = parentBasecontainerInfo.MeldaRixUrl,
                Name = newFolder.Name,
                UserCanCreateChildContainer = parentBasecontainerInfo.UserCanCreateChildFolders,
                UserCanCreateChildFile = parentBasecontainerInfo.UserCanCreateChildFile,
                UserCanDelete = parentBasecontainerInfo.UserCanDeleteFolder,
                UserCanRename = parentBasecontainerInfo.UserCanRenameFolder
            };

            var containerDetails = new ContainerDetails()
            {
                ContainerPointer = itemInfo,
                ContainerInfo = containerInfo
            };

            return containerDetails;
        }

        /// <summary>
        /// The token is built from a copy of the parent's info with the folder name replaced and
        /// the time it is made, so it grants the same owner, zone, endpoint and rights as the parent.
        /// </summary>
        private string GetContainerAccessToken(string streamId, string newFolderName, BaseContainerInfo parentBasecontainerInfo)
        {
            var containerInfo = new BaseContainerInfo()
            {
                FolderName = newFolderName,
                OwnerId = parentBasecontainerInfo.OwnerId,
                MeldaRixSubDomain = parentBasecontainerInfo.MeldaRixSubDomain,
                MeldaRixUrl = parentBasecontainerInfo.MeldaRixUrl,
                WopiEndpoint = parentBasecontainerInfo.WopiEndpoint,
                DateTimeRequestMade = DateTime.UtcNow,
                UserCanCreateChildFolders = parentBasecontainerInfo.UserCanCreateChildFolders,

                UserCanCreateChildFile = parentBasecontainerInfo.UserCanCreateChildFile,
                UserCanDeleteFolder = parentBasecontainerInfo.UserCanDeleteFolder,
                UserCanRenameFolder = parentBasecontainerInfo.UserCanRenameFolder,
                ZoneId = parentBasecontainerInfo.ZoneId
            };

            // generate a self-contained accessToken
            string accessToken = _tokenGenerator.GenerateFullToken(containerInfo);

            // An empty token is treated like null: it is logged and the caller receives null.
            if (string.IsNullOrEmpty(accessToken))
            {
                Log.ErrorFormat("Access token null or empty in GetContainerAccessToken() for stremId: {0}, newFolderName: {1}", streamId, newFolderName);
                return null;
            }

            return accessToken;
        }

        /// <summary>
        /// Deletes the item, using the zone completed the same way as for creation. The result is
        /// 200 on success, 404 when the OData message says the item is gone, and 500 for non-OData
        /// exceptions, without ExceptionMessage.
        /// </summary>
        public async Task<WopiResponse> DeleteContainerAsync(string streamId, BaseContainerInfo baseContainerInfo, string logId)
        {
            var response = new WopiResponse();

            try
            {
                await apiHelper.DeleteItemAsync(streamId, baseContainerInfo.MeldaRixUrl, this.utils.GetCompleteZoneId(baseContainerInfo.ZoneId, null), baseContainerInfo.OwnerId);

                Log.DebugFormat("DeleteContainer successfully deleted folder. StreamId: {0}, logId: {1}", streamId, logId);

                response.StatusCode = HttpStatusCode.OK;
                return response;
            }
            catch (ODataException odataEx)
            {
                if (odataEx.Message.Contains("Item not found") || odataEx.Message.Contains("The item that you requested could not be found in the system"))
                {
                    Log.InfoFormat("Item moved or deleted in MeldaRix. Returning 404. StreamId: {0}", streamId);
                    response.StatusCode = HttpStatusCode.NotFound;
                    return response;
                }

                // A rethrow from one catch clause is not caught by a later clause of the same try,
                // so any other OData error leaves this method and reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception thrown in EnumerateAncestors for id: {0}, logId: {1}, \nException: {2}", streamId, logId, ex.ToString());
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        /// <summary>
        /// Lists a folder's children as container and file entries. A child is skipped entirely
        /// when its "Properties" hold no WopiEndpoint, and files are also skipped when a non-blank
        /// filterList excludes their extension. Each child gets its own zone-aware token, and each
        /// entry URL uses that child's endpoint rather than the caller's.
        /// </summary>
        public async Task<ChildrenInfo> EnumerateChildrenAsync(string streamId, BaseContainerInfo baseContainerInfo, string filterList, string logId)
        {
            string zoneId = this.utils.GetCompleteZoneId(baseContainerInfo.ZoneId, null);
            // Writes the shared meldaRixUrl field, without trailing slashes or backslashes, before
            // the API call.
            meldaRixUrl = baseContainerInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' });

            var children = await apiHelper.EnumerateChildrenAsync(streamId, meldaRixUrl, zoneId, baseContainerInfo.OwnerId);

            var childrenInfo = new ChildrenInfo();
            // filterList must not be null because Split is called on it. Entries are compared
            // without trimming. ".docx,.xlsx" gives [".docx", ".xlsx"], while "" gives [""], but
            // the blank check at the filter disables filtering in that case.
            var extensionList = filterList.Split(',').ToList();
            childrenInfo.ChildContainers = new List<ItemInfo>();
            childrenInfo.ChildFiles = new List<MeldaRix.Storage.Wopi.Models.OfficeModels.FileInfo>();

            var accessToken = string.Empty;
            Dictionary<string, string> xProperties = new Dictionary<string, string>();
            foreach (var child in children)
            {
                string wopiEndpoint = string.Empty;
                // xProperties is reassigned for each child from that child's own "Properties";
                // wopiEndpoint stays empty when they are missing or empty.
                child.TryGetProperty("Properties", out xProperties);
                if (xProperties != null && xProperties.Count > 0)
                {
                    xProperties.TryGetValue("WopiEndpoint", out wopiEndpoint);
                }

                // It is not straightforward to have a context of which zone this request is coming for. Setting it this way
                // Having placeholders in SF is causing the problem
                if (string.IsNullOrWhiteSpace(wopiEndpoint))
                {
                    // A child with no endpoint is left out of both lists, with only an error log
                    // as a trace.
                    Log.Error($"WopiEndpoint not found. StreamId: {streamId}, childId: {child.Id}, child.zoneId: {child.Zone?.Id}");
                    continue;
                }
                else
                {
                    // action needed in case of integrated branded zones
                    // Remove WopiServer from the url and use the SF URL from here
                    if (wopiEndpoint.Contains("WopiServer"))
                    {
                        // Removes the "WopiServer" segment so it is not doubled when the URL is
                        // rebuilt below. For example, "H/WopiServer/" becomes "H/WopiServer", then
                        // "H/", then "H", and the URL adds "/WopiServer/wopi/..." again.
                        wopiEndpoint = wopiEndpoint.TrimEnd('/');
                        wopiEndpoint = wopiEndpoint.Replace("WopiServer", "");
                        wopiEndpoint = wopiEndpoint.TrimEnd('/');
                    }

                    // The token is made before the type and extension checks, so it is generated
                    // for files the filter then drops as well.
                    accessToken = await _tokenGenerator.GenerateZoneAwareTokenAsync(child, baseContainerInfo, logId);

                    // Folders are never filtered by extension; filterList applies only to File
                    // children.
                    if (child is Folder)
                    {
                        var url = string.Format("{0}/WopiServer/wopi/containers/{1}?access_token={2}",
                                                wopiEndpoint,
                                                child.StreamID,
                                                accessToken);

                        childrenInfo.ChildContainers.Add(new ItemInfo()
                        {
                            Url = url,
                            Name = child.Name
                        });
                    }
                    else if (child is MeldaRix.Api.Client.Models.File)
                    {
                        // Path.GetExtension keeps the dot and the comparison ignores case. So
                        // "Plan.DOCX" yields ".DOCX", which matches a ".docx" entry, while an
                        // entry written as "docx" matches nothing.
                        if (!string.IsNullOrWhiteSpace(filterList) && !extensionList.Contains(System.IO.Path.GetExtension(child.FileName), StringComparer.OrdinalIgnoreCase))
                        {
                            Log.DebugFormat("EnumerateChildren. Ignoring child file {0} for id {1}", child.FileName, streamId);
                            continue;
                        }

                        string lastWriteTime = string.Empty;
                        // ClientModifiedDate is preferred and CreationDate is the fallback. If
                        // both are null, LastModifiedTime stays an empty string.
                        var lastModificationTime = child.ClientModifiedDate ?? child.CreationDate;
                        if (lastModificationTime != null)
                        {
                            // The value is converted to UTC and written with seven
                            // fractional-second digits and a literal "Z" suffix.
                            lastWriteTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.fffffffZ}", lastModificationTime.Value.ToUniversalTime());
                        }

                        var url = string.Format("{0}/WopiServer/wopi/files/{1}?access_token={2}",
                                                wopiEndpoint,
                                                child.StreamID,
                                                accessToken);

                        childrenInfo.ChildFiles.Add(new MeldaRix.Storage.Wopi.Models.OfficeModels.FileInfo()
                        {
                            Url = url,
                            Name = child.Name,
                            Version = child.Id,
                            Size = Convert.ToInt64(child.FileSizeBytes),
                            LastModifiedTime = lastWriteTime
                        });
                    }
                }
            }

            return childrenInfo;
        }

        /// <summary>
        /// Builds the ancestor list in the order the API's '/'-separated string gives it, making
        /// one GetNewAccessTokenAsync round trip per ancestor. Each entry's URL uses the endpoint,
        /// stream id and token from that ancestor's bootstrap response, not the caller's values.
        /// Like EnumerateChildrenAsync, it writes the shared meldaRixUrl field first.
        /// </summary>
        public async Task<AncestorsInfo> EnumerateAncestors(string streamId, BaseContainerInfo baseContainerInfo, string logId)
        {
            string zoneId = this.utils.GetCompleteZoneId(baseContainerInfo.ZoneId, null);
            meldaRixUrl = baseContainerInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' });

            string listOfAncestors = await apiHelper.EnumerateAncestorsAsync(streamId, meldaRixUrl, zoneId, baseContainerInfo.OwnerId);

            // this holds the complete list of ids of all ancestors of the current root (which can be immediate ancestor or nth ancestor)
            // the 1st element in this list is expected to be "Ancestors" or some other string (which we are interested in starting from 2nd)
            List<string> ancestorIds = listOfAncestors == null ? new List<string>() : listOfAncestors.Split('/').ToList();

            var ancestorsInfo = new AncestorsInfo()
            {
                AncestorsWithRootFirst = new List<ItemInfo>()
            };

            // Parts at index 0 and 1 are always skipped, so at least three parts are needed for
            // any output. For example, "p0/p1/x/y" processes only "x" and "y", and a null string
            // gives no entries.
            if (ancestorIds.Count > 2)
            {
                // start from the 2nd element and then enumerate till the end of the list of ancestors...
                for (int index = 2; index < ancestorIds.Count; index++)
                {
                    // this is a special case where its root if .5a1a93ec-20ef-47bc-b923-9df71264f091. In this case we want to send that streamId to be 'top'
                    // and return this to client, so that client calls back our WopiServer with 'top' in src, with which we will get the root of the ZoneA given the AccessPoint
                    if (ancestorIds[index].StartsWith("a"))
                    {
                        // Any id starting with lowercase "a" is replaced by "top" both for the
                        // lookup request and, indirectly, for the client's later callback.
                        ancestorIds[index] = "top";
                    }

                    // for each element, call SF API to get the info needed
                    var bootStrapOperationResponse = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(await apiHelper.GetNewAccessTokenAsync(streamId, meldaRixUrl, zoneId, ancestorIds[index], baseContainerInfo.OwnerId, logId));

                    // populate the Ancestors collection for each ancestor
                    if (string.IsNullOrWhiteSpace(bootStrapOperationResponse.SFItemStreamId))
                    {
                        // A blank stream id in the response is also reported to the client as
                        // "top".
                        bootStrapOperationResponse.SFItemStreamId = "top";
                    }
                    // The endpoint loses trailing slashes or backslashes, and the token is the one
                    // issued for this ancestor by the bootstrap call.
                    var url = string.Format("{0}/WopiServer/wopi/containers/{1}?access_token={2}",
                                            bootStrapOperationResponse.WopiEndpoint.TrimEnd('\\', '/'),
                                            bootStrapOperationResponse.SFItemStreamId,
                                            bootStrapOperationResponse.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken);

                    ancestorsInfo.AncestorsWithRootFirst.Add(new ItemInfo()
                    {
                        Url = url,
                        Name = bootStrapOperationResponse.ItemName
                    });
                }
            }

            return ancestorsInfo;
        }

        /// <summary>
        /// Renames the item through UpdateItemDetailsAsync, using the zone completed the same way
        /// as elsewhere. The response always echoes requestedName, and StatusCode starts as OK and
        /// is changed only on failure.
        /// </summary>
        public async Task<WopiResponse> RenameContainerAsync(string streamId, BaseContainerInfo baseContainerInfo, string requestedName)
        {
            var response = new WopiResponse()
            {
                StatusCode = HttpStatusCode.OK,
                RequestedName = requestedName
            };

            try
            {
                string zoneId = this.utils.GetCompleteZoneId(baseContainerInfo.ZoneId, null);
                await apiHelper.UpdateItemDetailsAsync(streamId, baseContainerInfo.OwnerId, baseContainerInfo.MeldaRixUrl, zoneId, requestedName);
                return response;
            }
            catch (ODataException odataEx)
            {
                // The same two not-found message texts as in DeleteContainerAsync map to 404, here
                // without ExceptionMessage.
                if (odataEx.Message.Contains("Item not found") || odataEx.Message.Contains("The item that you requested could not be found in the system"))
                {
                    Log.InfoFormat("Item moved or deleted in MeldaRix. StreamId: {0}", streamId);
                    response.StatusCode = HttpStatusCode.NotFound;
                    return response;
                }

                // Unlike DeleteContainerAsync, other OData errors are not rethrown; they become
                // 400 with the message attached.
                Log.ErrorFormat("MeldaRix OdataException thrown in RenameFile() for streamId: {0}. \nException is {1}", streamId, odataEx.ToString());
                response.ExceptionMessage = odataEx.Message;
                response.StatusCode = HttpStatusCode.BadRequest;
                return response;
            }
            catch (Exception ex)
            {
                // Non-OData failures return 500 without ExceptionMessage.
                Log.ErrorFormat("Exception thrown in RenameFile() for streamId: {0}. \nException is {1}", streamId, ex.ToString());
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        # region private fields
        /// <summary>
        /// Shared by all instances; the error logs above go through this logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ContainerService));

        #endregion
    }
}

/*
 * Turns the JSON body of a non-GET proxied request into a typed model object, choosing the type
 * from the request path. A single shared instance, reached through GetInstance, uses a static
 * table that maps path fragments to model types. ReadAsAsync asks GetPayloadTypeFromRequest for
 * the type and then deserializes the body stream with Newtonsoft.Json. The lookup first tries
 * fragments the path ends with, then fragments it contains anywhere, and falls back to ODataObject
 * when neither pass matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MeldaRix.Api.Models;

namespace StorageCenter.Api.Proxy.Server
{
    public class RequestFactory
    {
        /// <summary>
        /// The constructor is private, so the static Instance is the only object of this class.
        /// </summary>
        private RequestFactory()
        {
        }

        /// <summary>
        /// Keys are matched against the URL's absolute path, first as a suffix and then as a
        /// substring. For example, "/Items(x)/Shares/Send" ends with "/Shares/Send" and gets
        /// ShareSendParams, not Share. "/Children" maps to SymbolicLink just as "/SymbolicLink"
        /// does.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeMap =
            new Dictionary<string, Type>
            {
                {"/AccessControls", typeof (AccessControl)},
                {"/Accounts", typeof (Account)},
                {"/AsyncOperations", typeof (AsyncOperation)},
                {"/Capabilities", typeof (Capability)},
                {"/Configs", typeof (GenericConfig)},
                {"/Devices", typeof (Device)},
                {"/FavoriteFolders", typeof (FavoriteFolder)},
                {"/Groups", typeof (Group)},
                {"/Link", typeof (Link)},
                {"/SymbolicLink", typeof (SymbolicLink)},
                {"/Children", typeof (SymbolicLink)},
                {"/Upload2", typeof (UploadRequestParams)},
                {"/Items", typeof (Item)},
                {"/Metadata", typeof (Metadata)},
                {"/Queues", typeof (Queue)},
                {"/ServiceDocument", typeof (ODataServiceDocument)},
                {"/Sessions", typeof (Session)},
                {"/StorageCenters", typeof (MeldaRix.Api.Models.StorageCenter)},
                {"/Users", typeof (User)},
                {"/Zones", typeof (Zone)},

                {"/Shares/Send", typeof (ShareSendParams)},
                {"/Shares/Request", typeof (ShareRequestParams)},
                {"/Shares/Resend", typeof (ShareResendParams)},
 
                {"/Shares", typeof (Share)},
                {"/Folder", typeof (Folder)},
                {"/File", typeof (File)},
                {"/Note", typeof (Note)},
                {"/BulkDownload", typeof (List<string>)},
                {"/BulkDelete", typeof (List<string>)},
                {"/BulkRestore", typeof (List<string>)},
                {"/BulkDeletePermanently", typeof (List<string>)}
            };

        public static RequestFactory GetInstance()
        {
            return Instance;
        }

        private static readonly RequestFactory Instance = new RequestFactory();

        /// <summary>
        /// GET requests return null and their content is never read. For any other method, the
        /// whole body is deserialized into the type chosen from the path.
        /// </summary>
        public async Task<object> ReadAsAsync(HttpRequestMessage request)
        {
            object obj = null;
            if (request.Method != HttpMethod.Get)
            {
                var payloadType = GetPayloadTypeFromRequest(request.RequestUri);
                var serializer = new JsonSerializer();
                using (var stream = await request.Content.ReadAsStreamAsync())
                using (var sr = new System.IO.StreamReader(stream))
                    obj = serializer.Deserialize(sr, payloadType);
            }
            return obj;
        }

        private Type GetPayloadTypeFromRequest(Uri requestUri)
        {
            var requestPath = requestUri.AbsolutePath;
            // Worked example: "/sf/v3/Items(abc)/Folder" ends with "/Folder" and resolves to
            // Folder. "/sf/v3/Shares(abc)" ends with no key, so the second pass finds "/Shares"
            // inside it and resolves to Share. A path matching neither pass deserializes as a
            // plain ODataObject.
            return (
                       from type in TypeMap
                       where requestPath.EndsWith(type.Key)
                       select type.Value
                   ).FirstOrDefault()
                   ??
                   (
                       from type in TypeMap
                       where requestPath.Contains(type.Key)
                       select type.Value
                   ).FirstOrDefault()
                   ??
                   typeof (ODataObject);
        }
    }
}

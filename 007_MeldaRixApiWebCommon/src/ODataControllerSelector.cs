/*
 * Parses an OData-style request path into an ODataQuery and picks the controller that serves it.
 * The first two segments are taken as provider and version, and the third must name a mapped
 * controller. Each later segment is a navigation link that switches the controller, a type cast of
 * the previous entity, or otherwise an action. Every element records its id, any key=value
 * parameters and the controller it belongs to. The query is stored in request.Properties under
 * ODataQuery for ODataActionSelector to read.
 */
using MeldaRix.Api.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Reflection;

namespace MeldaRix.Api.Web.Common
{
    public class ODataControllerSelector :  IHttpControllerSelector
    {
        IDictionary<string, HttpControllerDescriptor> controllers;
        /// <summary>
        /// Segment names, per controller, that are read as type casts rather than actions.
        /// </summary>
        IDictionary<string, IList<string>> controllerTypeCasts;
        /// <summary>
        /// Navigation names, per controller, each mapped to the name of the controller it leads to.
        /// </summary>
        IDictionary<string, IDictionary<String, String>> navigationProperties;

        public ODataControllerSelector(HttpConfiguration config)
        {
            var selector = config.Services.GetHttpControllerSelector();
            controllers = selector.GetControllerMapping();
            controllerTypeCasts = new Dictionary<string, IList<string>>();
            navigationProperties = new Dictionary<string, IDictionary<String, String>>();
            foreach (string controllerName in controllers.Keys)
            {
                Type controllerClass = controllers[controllerName].ControllerType;

                // Only public static methods are found. They are invoked with no arguments, and a
                // result of another type makes the cast, and so construction, throw
                // InvalidCastException.
                MethodInfo typeCastsMethod = controllerClass.GetMethod("GetTypeCasts", BindingFlags.Public | BindingFlags.Static);
                if (typeCastsMethod != null)
                {
                    controllerTypeCasts[controllerName] = (IList<string>)typeCastsMethod.Invoke(null, new Object[] { });
                }

                MethodInfo navPropertiesMethod = controllerClass.GetMethod("GetNavigationProperties", BindingFlags.Public | BindingFlags.Static);
                if (navPropertiesMethod != null)
                {
                    navigationProperties[controllerName] = (IDictionary<string, string>)navPropertiesMethod.Invoke(null, new Object[] { });
                }
            }
        }
        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            return controllers;
        }

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            ODataQuery queryData = new ODataQuery();

            // The path is matched while still escaped; names and ids are unescaped afterwards.
            Match m = Regex.Match(request.RequestUri.PathAndQuery, @"(?<element>\/[^\/\?]+)+(?<query>\?.+)?");
            // Each element capture is one slash-led segment before any question mark: for example,
            // /p/v3/Items(a)/Children?x=1 yields /p, /v3, /Items(a) and /Children.
            if (m.Success && m.Groups["element"].Success)
            {
                int count = 0;
                HttpControllerDescriptor controllerDescriptor = null;
                foreach (var e in m.Groups["element"].Captures)
                {
                    // The name runs up to an opening parenthesis or slash. The id is whatever
                    // follows the parenthesis, possibly empty, and the closing parenthesis is
                    // optional.
                    Match submatch = Regex.Match(e.ToString(), @"\/(?<name>[^\(\/]+)(\((?<id>[^\)]*))?");
                    if (submatch.Success && submatch.Groups["name"].Success)
                    {
                        string name = Uri.UnescapeDataString(submatch.Groups["name"].Value);
                        // $links segments are dropped and do not advance count, so they do not
                        // shift the positions of later segments.
                        if (name != "$links")
                        {
                            String id = submatch.Groups["id"].Success ? Uri.UnescapeDataString(submatch.Groups["id"].Value) : null;
                            Dictionary<string, string> parameters = null;
                            // An id with = after its first character is read as comma-separated
                            // pairs: a=1,b=2 gives keys a and b with values 1 and 2. Values cannot
                            // contain commas, and a repeated key makes Add throw.
                            if (id != null && id.IndexOf('=') > 0)
                            {
                                parameters = new Dictionary<string, string>();
                                for (Match keyValuePair = Regex.Match(id, @"(?<key>[^\=,]+)\=(?<value>[^,]+)*"); keyValuePair.Success; keyValuePair = keyValuePair.NextMatch())
                                {
                                    parameters.Add(keyValuePair.Groups["key"].Value, keyValuePair.Groups["value"].Value);
                                }
                            }

                            switch (count)
                            {
                                case 0: // Provider
                                    queryData.Provider = name;
                                    break;
                                case 1: // Version
                                    queryData.Version = name;
                                    break;
                                case 2:
                                    if (!controllers.ContainsKey(name))
                                    {
                                        throw new ODataException(HttpStatusCode.NotFound, "Invalid Controller");
                                    }
                                    controllerDescriptor = controllers[name];
                                    // For the controller segment a parameter list leaves Id null,
                                    // while later segments also keep the raw text as Id.
                                    queryData.Add(name, parameters==null ? id : null, false, false);
                                    break;

                                default:
                                    // Navigation is checked first, so a name listed both as
                                    // navigation and as type cast is treated as navigation.
                                    if (navigationProperties.ContainsKey(controllerDescriptor.ControllerName) 
                                        && navigationProperties[controllerDescriptor.ControllerName] != null 
                                        && navigationProperties[controllerDescriptor.ControllerName].ContainsKey(name))
                                    {
                                        // first part is the named navigation link to a specific controller name
                                        String controller = navigationProperties[controllerDescriptor.ControllerName][name];
                                        queryData.Add(name, id, true, false);
                                        // Later elements are attributed to the navigation target,
                                        // so the next segment's casts and navigations are looked
                                        // up on that controller.
                                        controllerDescriptor = controllers[controller];
                                    }
                                    else if (controllerTypeCasts.ContainsKey(controllerDescriptor.ControllerName) && controllerTypeCasts[controllerDescriptor.ControllerName] != null && controllerTypeCasts[controllerDescriptor.ControllerName].Contains(name))
                                    {
                                        // type cast of previous entity
                                        ODataQueryElement lastElement = queryData.GetLastElement();
                                        // Only one of the entity and its cast may carry an id:
                                        // Items(a)/Folder(b) is rejected, while Items(a)/Folder
                                        // and Items/Folder(b) are accepted.
                                        if (id != null && lastElement.Id != null)
                                        {
                                            throw new ODataException(HttpStatusCode.NotFound, "Invalid type cast: Entity must not have an ID");
                                        }

                                        queryData.Add(name, id, false, false);
                                        // The cast becomes its own element whose TypeCast equals
                                        // its name, which ODataActionSelector appends to the verb
                                        // prefix.
                                        lastElement = queryData.GetLastElement();
                                        lastElement.Id = id;
                                        lastElement.TypeCast = name;
                                    }
                                    else
                                    {
                                        // anything else is an action
                                        queryData.Add(name, id, false, true);
                                    }

                                    break;
                            }
                            if (parameters != null)
                            {
                                queryData.GetLastElement().Parameters = parameters;
                            }
                            if (controllerDescriptor!=null)
                            {
                                // EntityName drops one trailing s, so Items gives Item.
                                // ODataActionSelector uses it to build By names.
                                String containerName = controllerDescriptor.ControllerName;
                                queryData.GetLastElement().EntityContainer = containerName;
                                queryData.GetLastElement().EntityName = containerName.EndsWith("s") ? containerName.Substring(0, containerName.Length - 1) : containerName;
                            }
                            count++;
                        }
                    }
                    else
                    {
                        throw new ODataException(HttpStatusCode.NotFound, "Invalid query element: " + e.ToString());
                    }
                }
                request.Properties["ODataQuery"] = queryData;
                // With fewer than three segments no controller was chosen. ServiceDocument is used
                // when registered; otherwise null is returned.
                if (controllerDescriptor == null && controllers.ContainsKey("ServiceDocument"))
                {
                    return controllers["ServiceDocument"];
                }
                return controllerDescriptor;
            }
            else
            {
                // Reached when the path has no segment at all, such as a bare slash.
                throw new ODataException(HttpStatusCode.NotFound, "Invalid ODATA URI");
            }
        }
    }
    /// <summary>
    /// The parsed path: provider and version, plus one element per segment from the controller
    /// segment on, in path order.
    /// </summary>
    public class ODataQuery
    {
        public String Provider { get; set; }
        public String Version { get; set; }
        public List<ODataQueryElement> Query { get; private set; }
        public ODataQuery()
        {
            Query = new List<ODataQueryElement>();
        }

        public void Add(String name, String id, bool isNavigationLink, bool isAction)
        {
            Query.Add(new ODataQueryElement { Name = name, Id = id, IsNavigationLink = isNavigationLink, IsAction = isAction });
        }

        /// <summary>
        /// Returns null for an empty query.
        /// </summary>
        public ODataQueryElement GetLastElement()
        {
            if (Query.Count > 0)
            {
                return Query[Query.Count - 1];
            }
            return null;
        }

        public void RemoveLastElement()
        {
            if (Query.Count > 0)
            {
                Query.RemoveAt(Query.Count - 1);
            }
        }

    }

    /// <summary>
    /// One path segment. TypeCast, Parameters, EntityContainer and EntityName are filled in by the
    /// controller selector after Add.
    /// </summary>
    public class ODataQueryElement
    {
        public String Name { get; set; }
        public String Id { get; set; }
        public String TypeCast { get; set; }
        public Boolean IsNavigationLink { get; set; }
        public Boolean IsAction { get; set; }
        public String EntityContainer { get; set; }
        public String EntityName { get; set; }
        /// <summary>
        /// Stays null unless the segment held key=value pairs.
        /// </summary>
        public Dictionary<String, String> Parameters;
    }
}

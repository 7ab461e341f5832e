/*
 * Turns an OData URL path into a controller choice and an ODataQuery that the action selector
 * reads later from request properties. Path segments are read in order: the first two give
 * provider and version, the third names the controller, and later ones are matched against the
 * current controller's navigation properties, then its type casts, and otherwise taken as action
 * calls. A navigation property moves selection to the controller it maps to, so later segments are
 * checked against that controller. Per-controller navigation and type-cast tables come from
 * optional public static methods found by reflection at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;

using MeldaRix.Api.Models;

namespace SharePointConnector.OData
{
    public class ODataControllerSelector : IHttpControllerSelector
    {
        private IDictionary<string, HttpControllerDescriptor> controllers;
        /// <summary>
        /// Type-cast names a controller publishes through a static GetTypeCasts; controllers
        /// without that method have no entry.
        /// </summary>
        private IDictionary<string, IList<string>> controllerTypeCasts;
        /// <summary>
        /// Per controller, navigation property name to the name of the controller serving it, from
        /// a static GetNavigationProperties.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> navigationProperties;

        public ODataControllerSelector(HttpConfiguration config)
        {
            IHttpControllerSelector controllerSelector = config.Services.GetHttpControllerSelector();
            controllers = controllerSelector.GetControllerMapping();
            controllerTypeCasts = new Dictionary<string, IList<string>>();
            navigationProperties = new Dictionary<string, IDictionary<string, string>>();
            foreach (String key in controllers.Keys)
            {
                Type controllerType = controllers[key].ControllerType;
                // Both methods are invoked with no arguments and the results are cast; a method
                // returning another type throws InvalidCastException here.
                MethodInfo getTypeCasts = controllerType.GetMethod("GetTypeCasts", BindingFlags.Static | BindingFlags.Public);
                if (getTypeCasts != null)
                {
                    controllerTypeCasts[key] = (IList<string>)getTypeCasts.Invoke(null, new object[0]);
                }

                MethodInfo getNavigationProperties = controllerType.GetMethod("GetNavigationProperties", BindingFlags.Static | BindingFlags.Public);
                if (getNavigationProperties != null)
                {
                    navigationProperties[key] = (IDictionary<string, string>)getNavigationProperties.Invoke(null, new object[0]);
                }
            }
        }

        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            return controllers;
        }

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            ODataQuery query = new ODataQuery();
            // The path is matched while still escaped; names and ids are unescaped afterwards.
            string path = request.RequestUri.PathAndQuery;

            // For "/sp/v1/Documents(5)/Owner?$top=1" the element captures are "/sp", "/v1",
            // "/Documents(5)" and "/Owner"; the query part is matched but not used here.
            Match match = Regex.Match(path, @"(?<element>/[^/\?]+)+(?<query>\?.+)?", RegexOptions.None);
            if (match.Success && match.Groups["element"].Success)
            {
                int index = 0;
                HttpControllerDescriptor controllerDescriptor = null;
                foreach (Capture element in match.Groups["element"].Captures)
                {
                    // The name stops at "(" or "/", and the id is whatever follows "(" up to ")",
                    // so "/Documents(5)" gives name "Documents" and id "5"; "()" gives an empty
                    // id, not null.
                    Match submatch = Regex.Match(element.ToString(), @"/(?<name>[^\(/]+)(\((?<id>[^\)]*))?", RegexOptions.None);
                    if (submatch.Success && submatch.Groups["name"].Success)
                    {
                        string name = Uri.UnescapeDataString(submatch.Groups["name"].Value);
                        // Skipped segments do not advance index, so position counting ignores
                        // them.
                        if (name == "$links")
                        {
                            // Exclude links requests from consideration, as they're not supported.
                            // Note that MeldaRix clients shouldn't be querying these anyway.
                            continue;
                        }
                        string id = submatch.Groups["id"].Success ? Uri.UnescapeDataString(submatch.Groups["id"].Value) : null;
                        Dictionary<string, string> parameters = null;
                        // An id containing "=" after its first character is read as key
                        // parameters: "a=1,b=2" yields {a: 1, b: 2}; a repeated key makes Add
                        // throw.
                        if (id != null && id.IndexOf('=') > 0)
                        {
                            parameters = new Dictionary<string, string>();
                            for (Match idsubmatch = Regex.Match(id, @"(?<key>[^\=,]+)\=(?<value>[^,]+)*", RegexOptions.None);
                                    idsubmatch.Success; idsubmatch = idsubmatch.NextMatch())
                            {
                                parameters.Add(idsubmatch.Groups["key"].Value, idsubmatch.Groups["value"].Value);
                            }
                        }
                        // Position decides meaning, so paths with fewer than three segments select
                        // no controller and fall through to the service document check below.
                        if (index == 0)
                        {
                            query.Provider = name;
                        }
                        else if (index == 1)
                        {
                            query.Version = name;
                        }
                        else if (index == 2)
                        {
                            if (!controllers.ContainsKey(name))
                            {
                                throw new ODataException(HttpStatusCode.NotFound, "Invalid Controller");
                            }
                            controllerDescriptor = controllers[name];
                            // With key parameters the element keeps a null id, so the action
                            // selector matches those keys instead of an "id" parameter.
                            query.Add(name, (parameters == null ? id : null), false, false);
                        }
                        else
                        {
                            // Navigation is tried before type casts, so a name listed in both
                            // tables is treated as navigation.
                            if (navigationProperties.ContainsKey(controllerDescriptor.ControllerName) &&
                                    navigationProperties[controllerDescriptor.ControllerName] != null &&
                                    navigationProperties[controllerDescriptor.ControllerName].ContainsKey(name))
                            {
                                string navigationController = navigationProperties[controllerDescriptor.ControllerName][name];
                                query.Add(name, id, true, false);
                                controllerDescriptor = controllers[navigationController];
                            }
                            else if (controllerTypeCasts.ContainsKey(controllerDescriptor.ControllerName) &&
                                    controllerTypeCasts[controllerDescriptor.ControllerName] != null &&
                                    controllerTypeCasts[controllerDescriptor.ControllerName].Contains(name))
                            {
                                ODataQueryElement lastElement = query.GetLastElement();
                                // A cast may carry an id only when the element before it has none,
                                // so Documents(5)/Folder(6) is rejected.
                                if (id != null && lastElement.Id != null)
                                {
                                    throw new ODataException(HttpStatusCode.NotFound, "Invalid type cast: Entity must not have an ID");
                                }
                                query.Add(name, id, false, false);
                                lastElement = query.GetLastElement();
                                lastElement.Id = id;
                                lastElement.TypeCast = name;
                            }
                            else
                            {
                                query.Add(name, id, false, true);
                            }
                        }
                        if (parameters != null)
                        {
                            query.GetLastElement().Parameters = parameters;
                        }
                        if (controllerDescriptor != null)
                        {
                            string containerName = controllerDescriptor.ControllerName;
                            query.GetLastElement().EntityContainer = containerName;
                            // The entity name drops one trailing "s", so "Documents" gives
                            // "Document", which the action selector uses for names such as
                            // "ByDocument".
                            query.GetLastElement().EntityName = containerName.EndsWith("s") ? containerName.Substring(0, containerName.Length - 1) : containerName;
                        }
                        index++;
                    }
                    else
                    {
                        throw new ODataException(HttpStatusCode.NotFound, "Invalid query element: " + element.ToString());
                    }
                }
                request.Properties["ODataQuery"] = query;
                // Short paths fall back to a ServiceDocument controller when one exists; otherwise
                // null is returned.
                if (controllerDescriptor == null && controllers.ContainsKey("ServiceDocument"))
                {
                    return controllers["ServiceDocument"];
                }
                return controllerDescriptor;
            }
            else
            {
                throw new ODataException(HttpStatusCode.NotFound, "Invalid ODATA URI");
            }
        }
    }
}

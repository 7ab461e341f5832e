/*
 * Picks the controller method that serves an OData request, using the ODataQuery that
 * ODataControllerSelector stored in the request properties, so that selector must run first. The
 * HTTP verb gives a base name (POST Create, GET Get, PUT Update, DELETE Delete, MERGE or PATCH
 * Patch), and the last path element can replace or extend it. Ids from the last three elements and
 * key parameters are written into route data. Each overload with the chosen name is then scored
 * against those ids, the key parameters and the query string, and the best fit wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;

using MeldaRix.Api.Models;

namespace SharePointConnector.OData
{
    public class ODataActionSelector : IHttpActionSelector
    {
        /// <summary>
        /// Maps each controller name to its actions grouped by action name, so SelectAction can
        /// look up candidates by the computed method name without reflecting again.
        /// </summary>
        private IDictionary<string, ILookup<string, HttpActionDescriptor>> allActions;

        /// <summary>
        /// Builds the lookup once, from whatever controller and action selectors are registered in
        /// the configuration at construction time, so controllers known only later are absent and
        /// looking them up throws KeyNotFoundException.
        /// </summary>
        public ODataActionSelector(HttpConfiguration config)
        {
            IDictionary<string, HttpControllerDescriptor> controllers = config.Services.GetHttpControllerSelector().GetControllerMapping();
            allActions = new Dictionary<string, ILookup<string, HttpActionDescriptor>>();
            foreach (string key in controllers.Keys)
            {
                allActions[key] = config.Services.GetActionSelector().GetActionMapping(controllers[key]);
            }
        }

        /// <summary>
        /// Serves the cached lookup; a controller name missing from the snapshot throws
        /// KeyNotFoundException.
        /// </summary>
        public ILookup<string, HttpActionDescriptor> GetActionMapping(HttpControllerDescriptor controllerDescriptor)
        {
            return allActions[controllerDescriptor.ControllerName];
        }

        public HttpActionDescriptor SelectAction(HttpControllerContext controllerContext)
        {
            ILookup<string, HttpActionDescriptor> actions = allActions[controllerContext.ControllerDescriptor.ControllerName];

            // Error requests skip OData parsing: the error object from the request properties is
            // exposed as the "error" route value so ShowError can bind it.
            if (controllerContext.ControllerDescriptor.ControllerName.Equals("Error"))
            {
                controllerContext.RouteData.Values["error"] = controllerContext.Request.Properties["error"];
                
                return actions["ShowError"].First();
            }
            
            if (controllerContext.ControllerDescriptor.ControllerName.Equals("ServiceDocument"))
            {
                return actions["Get"].First();
            }
            
            // The cast throws if no query was stored; any other verb leaves action null.
            ODataQuery oDataQuery = (ODataQuery)controllerContext.Request.Properties["ODataQuery"];
            string action = null;
            if (controllerContext.Request.Method == HttpMethod.Post)
            {
                action = "Create";
            }
            else if (controllerContext.Request.Method == HttpMethod.Get)
            {
                action = "Get";
            }
            else if (controllerContext.Request.Method == HttpMethod.Put)
            {
                action = "Update";
            }
            else if (controllerContext.Request.Method == HttpMethod.Delete)
            {
                action = "Delete";
            }
            else if (controllerContext.Request.Method.ToString() == "MERGE" || controllerContext.Request.Method.ToString() == "PATCH")
            {
                action = "Patch";
            }


            String method = action;
            ODataQueryElement lastElement = oDataQuery.GetLastElement();
            // Parent and grandparent are the second- and third-to-last elements, or null when the
            // path holds fewer elements.
            ODataQueryElement parentElement = oDataQuery.Query.Count > 1 ? oDataQuery.Query[oDataQuery.Query.Count - 2] : null;
            ODataQueryElement grandParentElement = oDataQuery.Query.Count > 2 ? oDataQuery.Query[oDataQuery.Query.Count - 3] : null;
            if (lastElement.IsAction)
            {
                method = lastElement.Name;
            }
            else if (lastElement.TypeCast != null && actions[method + lastElement.TypeCast].Any())
            {
                method += lastElement.TypeCast;
            }
            else if (lastElement.IsNavigationLink)
            {
                // For GET /sp/v1/Documents(5)/Owner with Owner mapped to the Users controller, p1
                // is "Owner" because it differs from "Users", and p2 is "ByDocument" because the
                // parent container "Documents" differs from "Users", giving "GetOwnerByDocument".
                string p1 = lastElement.Name != controllerContext.ControllerDescriptor.ControllerName ? lastElement.Name : "";
                string p2 = (parentElement != null && parentElement.EntityContainer != lastElement.EntityContainer) ? "By" + parentElement.EntityName : "";
                method = action + p1 + p2;
            }


            string id = lastElement.Id;
            string parentId = parentElement != null ? parentElement.Id : null;
            string grandParentId = grandParentElement != null ? grandParentElement.Id : null;
            // if the URL had an ID on the last OData element and the service implements a method with a parameter named "id", use that
            if (id != null && lastElement.Parameters == null)
            {
                controllerContext.RouteData.Values["id"] = id;
            }
            // if the second-to-last OData element had an ID and the service implements a method with a parameter named "parentid", use that
            if (parentId != null)
            {
                controllerContext.RouteData.Values["parentid"] = parentId;
            }
            // if the third-to-last OData element had an ID and the service implements a method with a parameter named "grandparentid", use that
            if (grandParentId != null)
            {
                controllerContext.RouteData.Values["grandparentid"] = grandParentId;
            }

            Dictionary<string, string> allParameters = new Dictionary<string, string>();

            // Key parameters such as (a=1,b=2) become individual route values and also count
            // toward matching required parameters below.
            if (lastElement.Parameters != null)
            {
                // Copy parameters into route data
                foreach (string param in lastElement.Parameters.Keys)
                {
                    controllerContext.RouteData.Values.Add(param, lastElement.Parameters[param]);
                    allParameters.Add(param, lastElement.Parameters[param]);
                }
            }

            // Index subsequent parameters
            IEnumerable<KeyValuePair<string, string>> queryString = controllerContext.Request.GetQueryNameValuePairs();

            // Query string values join the key parameters for matching; Dictionary.Add throws
            // ArgumentException if a name arrives twice across both sources.
            foreach (KeyValuePair<string, string> keyValuePair in queryString)
            {
                allParameters.Add(keyValuePair.Key, keyValuePair.Value);
            }

            IEnumerable<HttpActionDescriptor> descriptors = actions[method];

            bool id_exists = false;
            bool parent_id_exists = false;
            bool grandparent_id_exists = false;
            int maxParamsCount = -1;
            HttpActionDescriptor descriptorWithMaxParamsCount = null;

            foreach (HttpActionDescriptor descriptor in descriptors)
            {
                int currentParamsCount = 0;
                id_exists = false;
                parent_id_exists = false;
                grandparent_id_exists = false;

                var methods = descriptor.GetCustomAttributes<AcceptVerbsAttribute>();
                // An action with AcceptVerbs attributes is skipped unless one of them lists the
                // request verb; actions without the attribute accept any verb.
                if (methods != null && methods.Count > 0)
                {
                    bool haveMethod = false;
                    foreach (var m in methods)
                    {
                        if (m.HttpMethods.Contains(controllerContext.Request.Method))
                        {
                            haveMethod = true;
                            break;
                        }
                    }
                    if (!haveMethod) continue;
                }

                foreach (HttpParameterDescriptor param in descriptor.GetParameters())
                {
                    // Body-bound parameters are filled from the request content, so they never
                    // count toward or block the match.
                    if (param.ParameterBinderAttribute is FromBodyAttribute)
                    {
                        continue;
                    }

                    if (param.ParameterName == "id")
                    {
                        id_exists = true;
                    }
                    else if (param.ParameterName == "parentid")
                    {
                        parent_id_exists = true;
                    }
                    else if (param.ParameterName == "grandparentid")
                    {
                        grandparent_id_exists = true;
                    }
                    else if (!param.IsOptional && !typeof(ODataObject).IsAssignableFrom(param.ParameterType) && !typeof(ODataObject[]).IsAssignableFrom(param.ParameterType))
                    {
                        // Each required plain parameter must be supplied by name; one missing
                        // value marks the overload unusable (-1) and stops checking its remaining
                        // parameters.
                        if (allParameters.ContainsKey(param.ParameterName))
                        {
                            currentParamsCount++;
                        }
                        else
                        {
                            currentParamsCount = -1;
                            break;
                        }
                    }

                }

                // Every id present in the URL must have a matching parameter, while an overload
                // may declare id parameters the URL lacks. The strict comparison keeps the first
                // overload on ties: Get(id) scores 0 and Get(id, filter) with ?filter=x scores 1,
                // so the latter wins.
                if (currentParamsCount >= 0 && ((id == null || id_exists) && (parentId == null || parent_id_exists) && (grandParentId == null || grandparent_id_exists) && maxParamsCount < currentParamsCount))
                {
                    descriptorWithMaxParamsCount = descriptor;
                    maxParamsCount = currentParamsCount;
                }
            }
            if (descriptorWithMaxParamsCount != null)
            {
                return descriptorWithMaxParamsCount;
            }

            // No usable overload becomes a 404 naming the controller and computed method.
            throw new ODataException(System.Net.HttpStatusCode.NotFound, String.Format("Method not found : {0}.{1}", controllerContext.ControllerDescriptor.ControllerName, method));
        }
    }
}

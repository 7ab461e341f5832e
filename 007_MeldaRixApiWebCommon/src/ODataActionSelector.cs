/*
 * Chooses the controller action for an OData request from the ODataQuery that
 * ODataControllerSelector stores in request.Properties. The HTTP verb gives a name prefix, which
 * the last path element may replace with an action name or extend with a type cast or navigation
 * name. The ids of the last three elements and any key=value segment parameters go into route
 * data. Among actions with that name, it keeps those that accept the verb, declare an id parameter
 * for each id present and find every required parameter in the segment parameters or query string,
 * and picks the one matching the most.
 */
using MeldaRix.Api.Models;
using System;
using System.Web.Http.Controllers;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using System.Collections.Concurrent;

namespace MeldaRix.Api.Web.Common
{
    public class ODataActionSelector : IHttpActionSelector
    {
        IDictionary<String, ILookup<String, HttpActionDescriptor>> allActions;

        /// <summary>
        /// Mappings are read once, from the controller and action selectors registered in
        /// config.Services when this object is built.
        /// </summary>
        public ODataActionSelector(HttpConfiguration config)
        {
            var controllerMap = config.Services.GetHttpControllerSelector().GetControllerMapping();
            allActions = new Dictionary<String, ILookup<String, HttpActionDescriptor>>();
            foreach (var controllerName in controllerMap.Keys)
            {
                allActions[controllerName] = config.Services.GetActionSelector().GetActionMapping(controllerMap[controllerName]);
            }
        }
        public ILookup<string, HttpActionDescriptor> GetActionMapping(HttpControllerDescriptor controllerDescriptor)
        {
            // Looking up a controller that was not mapped at construction throws
            // KeyNotFoundException.
            return allActions[controllerDescriptor.ControllerName];
        }

        public HttpActionDescriptor SelectAction(HttpControllerContext controllerContext)
        {
            var actions = allActions[controllerContext.ControllerDescriptor.ControllerName];

            // The Error controller bypasses the query: the request's error property is copied into
            // route data for ShowError.
            if (controllerContext.ControllerDescriptor.ControllerName.Equals("Error"))
            {
                controllerContext.RouteData.Values["error"] = controllerContext.Request.Properties["error"];
                return actions["ShowError"].First();
            }
            if (controllerContext.ControllerDescriptor.ControllerName.Equals("ServiceDocument"))
            {
                return actions["Get"].First();
            }
            // Throws if SelectController did not store an ODataQuery on this request.
            ODataQuery query = (ODataQuery)controllerContext.Request.Properties["ODataQuery"];
            string actionPrefix = null;

            // Verbs other than these leave actionPrefix null.
            HttpMethod method = controllerContext.Request.Method;
            if (method == HttpMethod.Post)
            {
                actionPrefix = "Create";
            }
            else if (method == HttpMethod.Get)
            {
                actionPrefix = "Get";
            }
            else if (method == HttpMethod.Put)
            {
                actionPrefix = "Update";
            }
            else if (method == HttpMethod.Delete)
            {
                actionPrefix = "Delete";
            }
            else if (method.ToString() == "MERGE" || method.ToString() == "PATCH")
            {
                actionPrefix = "Patch";
            }

            ODataQueryElement last = query.GetLastElement();
            ODataQueryElement secondToLast = query.Query.Count > 1 ? query.Query[query.Query.Count - 2] : null;
            ODataQueryElement thirdToLast = query.Query.Count > 2 ? query.Query[query.Query.Count - 3] : null;

            // For example, GET .../Items(a)/Children, where Children leads to controller Items,
            // gives GetChildren. A navigation named like its target controller, say Users from
            // Items, drops its own name and gets By plus the preceding EntityName, giving
            // GetByItem. A type cast such as Folder gives GetFolder only if that action exists.
            if (last.IsAction)
            {
                actionPrefix = last.Name;
            }
            else if (last.TypeCast != null && actions.Contains(actionPrefix + last.TypeCast))
            {
                actionPrefix += last.TypeCast;
            }
            else if (last.IsNavigationLink)
            {
                String lastPart = last.Name == controllerContext.ControllerDescriptor.ControllerName ? "" : last.Name;
                String precedingPart = secondToLast != null && secondToLast.EntityContainer != last.EntityContainer ? "By" + secondToLast.EntityName : "";
                actionPrefix = actionPrefix + lastPart + precedingPart;
            }
            String id = last.Id;
            String parentid = secondToLast != null ? secondToLast.Id : null;
            String grandparentid = thirdToLast != null ? thirdToLast.Id : null;
            // When the last segment held key=value pairs, its raw text is not used as an id, so
            // only the parsed parameters reach route data.
            if (id != null && last.Parameters == null)
            {
                controllerContext.RouteData.Values["id"] = id;
            }
            if (parentid != null)
            {
                controllerContext.RouteData.Values["parentid"] = parentid;
            }
            if (grandparentid != null)
            {
                controllerContext.RouteData.Values["grandparentid"] = grandparentid;
            }

            // Segment parameters and query values share one dictionary, so a name occurring in
            // both makes Add throw ArgumentException.
            Dictionary<string, string> parametersAndQuery = new Dictionary<string, string>();
            if (last.Parameters != null)
            {
                foreach (string parameterName in last.Parameters.Keys)
                {
                    controllerContext.RouteData.Values.Add(parameterName, last.Parameters[parameterName]);
                    parametersAndQuery.Add(parameterName, last.Parameters[parameterName]);
                }
            }

            var actionsToCheck = actions[actionPrefix];

            // These flags are reset for each candidate, so only that method's own parameters count.
            bool hasId = false;
            bool hasParentId = false;
            bool hasGrandParentId = false;

            // Starts below zero so that a candidate with no countable parameters can still win.
            int bestMatchCount = -1;
            HttpActionDescriptor bestMatchMethod = null;
            foreach (KeyValuePair<String, String> keyValuePair in controllerContext.Request.GetQueryNameValuePairs())
            {
                parametersAndQuery.Add(keyValuePair.Key, keyValuePair.Value);
            }
            foreach (HttpActionDescriptor descriptor in actionsToCheck)
            {
                int matchCount = 0;
                hasId = false;
                hasParentId = false;
                hasGrandParentId = false;
                var acceptableMethodTypes = descriptor.GetCustomAttributes<AcceptVerbsAttribute>();
                // Actions without AcceptVerbs are considered for every verb.
                if (acceptableMethodTypes != null && acceptableMethodTypes.Count > 0)
                {
                    bool foundHttpMethodMatch = false;
                    foreach (var acceptableMethodType in acceptableMethodTypes)
                    {
                        if (acceptableMethodType.HttpMethods.Contains(method))
                        {
                            foundHttpMethodMatch = true;
                            break;
                        }
                    }
                    if (!foundHttpMethodMatch)
                    {
                        continue;
                    }
                }
                // Body-bound, id-style, optional and ODataObject parameters are not scored. Every
                // other parameter must be found by name, and one missing parameter rejects the
                // action.
                foreach (HttpParameterDescriptor param in descriptor.GetParameters())
                {
                    if (param.ParameterBinderAttribute is FromBodyAttribute)
                    {
                        continue;
                    }
                    if (param.ParameterName == "id")
                    {
                        hasId = true;
                        continue;
                    }
                    if (param.ParameterName == "parentid")
                    {
                        hasParentId = true;
                        continue;
                    }
                    if (param.ParameterName == "grandparentid")
                    {
                        hasGrandParentId = true;
                        continue;
                    }
                    if (param.IsOptional
                        || typeof(ODataObject).IsAssignableFrom(param.ParameterType)
                        || typeof(ODataObject[]).IsAssignableFrom(param.ParameterType))
                    {
                        continue;
                    }
                    if (parametersAndQuery.ContainsKey(param.ParameterName))
                    {
                        matchCount++;
                    }
                    else
                    {
                        matchCount = -1;
                        break;
                    }
                }
                // A candidate must declare id, parentid and grandparentid for each such id
                // present, though declaring one that is absent is allowed. The strict comparison
                // keeps the earliest action on ties. For example, with ?a=1, Get(id) scores 0 and
                // Get(id, a) scores 1, so the second wins.
                if (matchCount >= 0
                    && (id == null || hasId)
                    && (parentid == null || hasParentId)
                    && (grandparentid == null || hasGrandParentId)
                    && bestMatchCount < matchCount)
                {
                    bestMatchMethod = descriptor;
                    bestMatchCount = matchCount;
                }
            }
            if (bestMatchMethod != null)
            {
                return bestMatchMethod;
            }

            // No candidate fit, so a 404 is raised naming the controller and the computed action
            // name.
            throw new ODataException(HttpStatusCode.NotFound, string.Format("Method not found : {0}.{1}", controllerContext.ControllerDescriptor.ControllerName, actionPrefix));
        }
    }
}

using System;
using System.Web;
using MeldaRix.Api.Common;
using MeldaRix.Api.Models;

namespace DocumentumConnector
{
    internal static class ODataContextExtensionMethods
    {
        /// <summary>
        /// Determines if the given property should be expanded based on the current request's context.
        /// </summary>
        /// <param name="context">The current request's OData context.</param>
        /// <param name="property">The property to analyze.</param>
        /// <returns>Whether or not the property should be expanded.</returns>
        public static bool ShouldExpand(this ODataContext context, string property)
        {
            // Fall back to the old system if $expand was not used by the client.
            if (context == null || (context.Expand.Count == 0 && context.NavigationProperty == null))
                return false;

            if (context.NavigationProperty == property)
                return true;

            // With an empty path the query path is just the property, e.g. "/Owner" trimmed to
            // "Owner".
            var queryPath = String.IsNullOrEmpty(context.Path) ? "/" + property : context.Path + "/" + property;

            // Trim the slashes to make the checks simpler
            queryPath = queryPath.TrimStart('/');
            // Reads the live request URL, so this only works inside an ASP.NET request where
            // HttpContext.Current is set.
            var path = HttpContext.Current.Request.Url.AbsolutePath.TrimEnd('/');

            // Handle weird edge cases of main navigation properties for children and parent
            if (path.EndsWith("/Children") && queryPath.StartsWith("Children/"))
                queryPath = queryPath.Substring("Children/".Length);
            else if (path.EndsWith("/Parent") && queryPath.StartsWith("Parent/"))
                queryPath = queryPath.Substring("Parent/".Length);

            // Check each $expand property for a match
            foreach (var expand in context.Expand)
            {
                var e = expand.EndsWith("*") ? expand.Substring(0, expand.Length - 1) + property : expand;
                // A prefix match also counts, so expanding "Children/Owner" makes "Children"
                // expand as well.
                if (e.StartsWith(queryPath))
                    return true;
            }

            return false;
        }
    }
}

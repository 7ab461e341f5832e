using System;
using System.Collections.Generic;

namespace SharePointConnector.OData
{
    /// <summary>
    /// Holds the provider, the version and the ordered elements from the controller segment onward.
    /// The last element is the target of the request.
    /// </summary>
    public class ODataQuery
    {
        /// <summary>
        /// ODATA provider
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// ODATA version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// ODATA query elements
        /// </summary>
        public List<ODataQueryElement> Query { get; private set; }

        public ODataQuery()
        {
            Query = new List<ODataQueryElement>();
        }

        /// <summary>
        /// Add a query element
        /// </summary>
        public void Add(string name, string id, bool isNavigationLink, bool isAction)
        {
            Query.Add(new ODataQueryElement { Name = name, Id = id, IsNavigationLink = isNavigationLink, IsAction = isAction });
        }

        /// <summary>
        /// Return the last ODATA query element
        /// </summary>
        public ODataQueryElement GetLastElement()
        {
            // Returns null instead of throwing when no element has been added.
            if (Query.Count > 0)
            {
                return Query[Query.Count - 1];
            }
            return null;
        }

        /// <summary>
        /// Removes the last ODATA query element
        /// </summary>
        public void RemoveLastElement()
        {
            // Does nothing on an empty list.
            if (Query.Count > 0)
            {
                Query.RemoveAt(Query.Count - 1);
            }
        }

    }
}

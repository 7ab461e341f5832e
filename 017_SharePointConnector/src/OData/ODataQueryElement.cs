using System.Collections.Generic;

namespace SharePointConnector.OData
{
    /// <summary>
    /// One parsed path segment. Parameters is null unless the parentheses held key=value pairs.
    /// </summary>
    public class ODataQueryElement
    {
        /// <summary>
        /// ODATA method or resource name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// ODATA resource id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// ODATA type cast
        /// </summary>
        public string TypeCast { get; set; }

        /// <summary>
        /// true if navigation link
        /// </summary>
        public bool IsNavigationLink { get; set; }

        /// <summary>
        /// true if function call
        /// </summary>
        public bool IsAction { get; set; }

        /// <summary>
        /// ODATA query string parameters
        /// </summary>
        public Dictionary<string, string> Parameters;


        /// <summary>
        /// The controller name that was current when this segment was parsed. EntityName is the
        /// same name with one trailing "s" removed.
        /// </summary>
        public string EntityContainer { get; set; }

        public string EntityName { get; set; }
    }
}

/*
 * A search result record plus a builder for an item's API address.
 */
using System;

namespace SharePointConnector.Util
{
    public class SearchHit
    {
        public decimal rank { get; set; }
        public bool isFile { get; set; }
        public DateTime writeDate { get; set; }
        public string author { get; set; }
        public string fileName { get; set; }
        public long fileSize { get; set; }
        public string title { get; set; }
        public string streamID { get; set; }

        /// <summary>
        /// Only rank and isFile are set here; the remaining properties are assigned afterward by
        /// the code that creates the hit.
        /// </summary>
        public SearchHit( decimal rank, bool isFile)
        {
            this.rank = rank;
            this.isFile = isFile;
        }

        /// <summary>
        /// The ID is inserted as given, with no escaping, so an ID "abc" yields the path segment
        /// "Items(abc)" on the given host over HTTPS.
        /// </summary>
        public static Uri GetItemUrl(string host, string encryptedId)
        {
            return new Uri("https://" + host + "/sp/v3/Items(" + encryptedId + ")");
        }
    }    
}

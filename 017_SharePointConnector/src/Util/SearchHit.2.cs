/*
 * Holds one search result and builds the item URL for a host and an encrypted id.
 */
using RemoteStorage;
using System;
using System.Web;

namespace SharePointConnector.Util
{
    public class SearchHit
    {
        public decimal rank { get; set; }

        public bool isFile { get; set; }

        public DateTime writeDate { get; set; }

        public String author { get; set; }

        public String fileName { get; set; }

        public long fileSize { get; set; }

        public String title { get; set; }

        public String streamID { get; set; }

        /// <summary>
        /// Only rank and isFile are set here; the other properties keep their defaults until
        /// assigned.
        /// </summary>
        public SearchHit(decimal rank, bool isFile)
        {
            this.rank = rank;
            this.isFile = isFile;
        }

        public static Uri GetItemUrl(string host, string encryptedId)
        {
            return new Uri($"https://{host}/sp/v3/Items({encryptedId})");
        }
    }
}

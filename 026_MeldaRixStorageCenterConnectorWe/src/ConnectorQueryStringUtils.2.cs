/*
 * Appends optional query-string parameters to a StringBuilder, each as an '&name=value' fragment,
 * so the caller must already have written the base URL and the first parameter. Each method adds
 * nothing when its input is absent or false, except AppendTool, which always appends something.
 */
using System;
using System.Text;
using System.Web;
using System.Linq;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public static class ConnectorQueryStringUtils
    {
        /// <summary>
        /// A null or empty tool yields uploadtool=API; any other value is written as tool= without
        /// URL-encoding.
        /// </summary>
        public static void AppendTool(StringBuilder sb, string tool)
        {
            if (string.IsNullOrEmpty(tool))
            {
                sb.Append("&uploadtool=API");
            }
            else
            {
                sb.AppendFormat("&tool={0}", tool);
            }
        }

        /// <summary>
        /// The batch id itself is not written; it only decides whether isbatchlast appears at all.
        /// </summary>
        public static void AppendIsBatchLast(StringBuilder sb, string batchId, bool isBatchLast)
        {
            if (batchId != null)
            {
                if (isBatchLast)
                {
                    sb.Append("&isbatchlast=true");
                }
                else
                {
                    sb.Append("&isbatchlast=false");
                }
            }
        }

        public static void AppendOverwrite(StringBuilder sb, bool overwrite)
        {
            if (overwrite)
            {
                sb.Append("&overwrite=true");
            }
        }

        public static void AppendIsRaw(StringBuilder sb, bool isRaw)
        {
            if (isRaw)
            {
                sb.Append("&raw=1");
            }
        }

        /// <summary>
        /// An empty string still appends 'details=' with no value, while AppendTitle skips empty
        /// and whitespace-only titles.
        /// </summary>
        public static void AppendDetails(StringBuilder sb, string details)
        {
            if (details != null)
            {
                sb.Append("&details=" + HttpUtility.UrlEncode(details));
            }
        }

        public static void AppendTitle(StringBuilder sb, string title)
        {
            if (!IsNullOrWhiteSpace(title))
            {
                sb.Append("&title=" + HttpUtility.UrlEncode(title));
            }
        }

        /// <summary>
        /// Gives the same result as string.IsNullOrWhiteSpace: "  " trims to length 0 and counts as
        /// blank.
        /// </summary>
        private static bool IsNullOrWhiteSpace(string s)
        {
            return string.IsNullOrEmpty(s) || s.Trim().Length == 0;
        }
    }
}

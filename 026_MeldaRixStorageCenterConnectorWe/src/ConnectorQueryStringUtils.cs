/*
 * Extension methods that add "&name=value" pieces for upload options to a StringBuilder that
 * already holds a query string. Each call adds at most one parameter, so callers can chain the
 * calls in any order. Free-text values such as details and title are URL-encoded, and boolean
 * flags are written only when they are set.
 */
using System.Text;
using System.Web;

namespace MeldaRix.StorageCenter.Connector.Web.Shared;

/// <summary>
/// Helpers that append upload options to a query string.
/// </summary>
public static class ConnectorQueryStringUtils
{
    /// <summary>
    /// A null or empty tool writes "&amp;uploadtool=API" in place of a tool parameter; any other
    /// value is appended without URL encoding.
    /// </summary>
    public static void AppendTool(this StringBuilder sb, string tool)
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

    public static void AppendIsBatchLast(this StringBuilder sb, string batchId, bool isBatchLast)
    {
        // Only null suppresses the flag, so an empty batch id still writes it; for example,
        // batchId "" with isBatchLast false appends "&isbatchlast=false".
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

    public static void AppendOverwrite(this StringBuilder sb, bool overwrite)
    {
        if (overwrite)
        {
            sb.Append("&overwrite=true");
        }
    }

    public static void AppendIsRaw(this StringBuilder sb, bool isRaw)
    {
        if (isRaw)
        {
            sb.Append("&raw=1");
        }
    }

    public static void AppendDetails(this StringBuilder sb, string details)
    {
        // An empty string still appends "&details=" because only null is skipped, unlike
        // AppendTitle, which also skips blank text.
        if (details != null)
        {
            sb.Append("&details=" + HttpUtility.UrlEncode(details));
        }
    }

    public static void AppendTitle(this StringBuilder sb, string title)
    {
        if (!IsNullOrWhiteSpace(title))
        {
            sb.Append("&title=" + HttpUtility.UrlEncode(title));
        }
    }

    private static bool IsNullOrWhiteSpace(string s)
    {
        // Null, empty, or text that trims down to nothing counts as blank.
        return string.IsNullOrEmpty(s) || s.Trim().Length == 0;
    }
}

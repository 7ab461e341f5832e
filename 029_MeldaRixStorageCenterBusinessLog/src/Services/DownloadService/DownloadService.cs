/*
 * Small stateless helpers for a download flow: reading an optional download limit from an
 * authenticated XML document, checking that a full or ranged transfer sent every byte, parsing a
 * length with -1 as the fallback, and matching an exception's text against a fixed list of error
 * codes.
 */
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.RemoteStorage;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.DownloadService;

public class DownloadService : IDownloadService
{
    public int? GetMaxDownloadCount(AuthenticatedXml axml)
    {
        int? maxDownloadCount = null;
        // Missing, non-numeric, zero or negative values all give null, meaning no limit.
        if (int.TryParse(axml["/MeldaRixDownloadInfo/MaxDownloadCount"], out var value) && value > 0)
        {
            maxDownloadCount = value;
        }

        return maxDownloadCount;
    }

    public bool WasDownloadSuccessful(long bytesDownloaded, long bytesSent, long rangeBegin, bool isRangeRequest)
    {
        // For a range starting at 100 with 400 bytes sent, success needs bytesDownloaded to be
        // 500.
        return isRangeRequest ? rangeBegin + bytesSent == bytesDownloaded : bytesSent == bytesDownloaded;
    }
    public long LongOrMinusOne(string str)
    {
        try
        {
            if (str == null)
            {
                return -1L;
            }

            return long.Parse(str);
        }
        catch
        {
            return -1L;
        }
    }

    public  bool IsDisconnectedError(Exception hex)
    {
        return hex.ToString().ContainsAny("0x80072746", "0x80070040", "0x800703E3", "0x80070079", "0x800704CD", "0x80070057", "0x800704D4", "0x80070016");
    }
}

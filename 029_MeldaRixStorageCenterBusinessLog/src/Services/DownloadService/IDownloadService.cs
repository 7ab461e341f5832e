/*
 * Contract for a nullable maximum download count taken from authenticated XML, a success check
 * based on byte counts and range start, string-to-long conversion, and sorting exceptions into
 * disconnects.
 */
using System;
using MeldaRix.Libraries.RemoteStorage;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.DownloadService
{
    public interface IDownloadService
    {
        int? GetMaxDownloadCount(AuthenticatedXml axml);
        bool WasDownloadSuccessful(long bytesDownloaded, long bytesSent, long rangeBegin, bool isRangeRequest);
        long LongOrMinusOne(string str);
        bool IsDisconnectedError(Exception hex);
    }
}

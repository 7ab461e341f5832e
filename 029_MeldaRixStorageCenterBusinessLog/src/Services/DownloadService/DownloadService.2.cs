using System;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.DownloadService
{
    public class DownloadService : IDownloadService
    {
        /// <summary>
        /// Get max download count method
        /// </summary>
        /// <param name="axml">AuthenticatedXml object</param>
        /// <returns>Max download count</returns>
        public int? GetMaxDownloadCount(AuthenticatedXml axml)
        {
            int? value = null;
            if (int.TryParse(axml["/MeldaRixDownloadInfo/MaxDownloadCount"], out int tmp) && tmp > 0)
            {
                value = tmp;
            }
            return value;
        }

        /// <summary>
        /// Was download successful method
        /// This is crude, but its ok since its a new condition.  Downloads starting ever since May 18 on have this condition.
        /// </summary>
        /// <param name="bytesDownloaded">Bytes downloaded</param>
        /// <param name="bytesSent">Bytes sent</param>
        /// <param name="rangeBegin">Range begin</param>
        /// <param name="isRangeRequest">Bool of is range request</param>
        public bool WasDownloadSuccessful(long bytesDownloaded, long bytesSent, long rangeBegin, bool isRangeRequest)
        {
            if (isRangeRequest)
            {
                return ((rangeBegin + bytesSent) == bytesDownloaded);
            }
            return (bytesSent == bytesDownloaded);
        }

        /// <summary>
        /// Long or minus one method
        /// </summary>
        /// <param name="str">String to check</param>
        /// <returns>-1 in the case of an exception or return long of string</returns>
        public long LongOrMinusOne(string str)
        {
            try
            {
                if (str == null)
                {
                    return -1;
                }
                return long.Parse(str);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Check if a download error exception was generated from disconnected client (STG zone change)
        /// </summary>
        /// <param name="hex">Exception to check</param>
        /// <returns>boolean value indicating whether this is a disconnected client (normal) exception</returns>
        public bool IsDisconnectedError(Exception hex)
        {
            return (hex.ToString().ContainsAny("0x80072746", "0x80070040", "0x800703E3", "0x80070079", "0x800704CD", "0x80070057", "0x800704D4", "0x80070016"));
        }
    }
}

/*
 * Pairs a client IP with its download token, both fixed at construction, plus a thread count that
 * starts at 1 and can be changed later.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.Download;

/// <summary>
/// Contains information about a download
/// </summary>
public class IpDownloadToken
{
    public string Ip { get; private set; }
    public string DownloadToken { get; private set; }

    public int ThreadCount { get; set; }

    public IpDownloadToken(string ip, string downloadToken)
    {
        this.Ip = ip;
        this.DownloadToken = downloadToken;
        ThreadCount = 1;
    }
}

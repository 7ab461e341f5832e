/*
 * Checks DownloadRequestValidator's two refusals: a token whose downloads are used up, and a token
 * used from an address other than the first. Every test makes a new random token, so use counts
 * and the first address are never carried over from another test.
 */
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.Downloads.Validators;
using MeldaRix.Libraries.StorageCenter.Model;

namespace MeldaRix.Libraries.Tests;

public class DownloadValidatorTests
{
    /// <summary>
    /// Only the token and the caller address vary; the user agent and the authenticated XML naming
    /// batch b1 are the same in every request.
    /// </summary>
    private static DownloadRequest Request(string token, string ip) => new()
    {
        DownloadToken = token,
        CallerIP = ip,
        UserAgent = "tests",
        AuthenticatedXml = AuthenticatedXml.FromXml("<MeldaRixDownloadInfo><BatchID>b1</BatchID></MeldaRixDownloadInfo>", false, null),
    };

    [Fact]
    public void A_token_is_refused_once_its_downloads_are_used_up()
    {
        var validator = new DownloadRequestValidator();
        // A fresh GUID-based token cannot have been used before, so its count starts at zero.
        var token = "dt-" + Guid.NewGuid().ToString("N");

        // The settings allow two downloads per token.
        Assert.True(validator.CanDownload(Request(token, "10.1.2.3")));
        Assert.True(validator.CanDownload(Request(token, "10.1.2.3")));
        Assert.False(validator.CanDownload(Request(token, "10.1.2.3")));
        // A different token keeps its own count, so it is allowed even from the same address.
        Assert.True(validator.CanDownload(Request("dt-" + Guid.NewGuid().ToString("N"), "10.1.2.3")));
    }

    [Fact]
    public void A_token_is_refused_from_any_address_but_the_first()
    {
        var validator = new DownloadRequestValidator();
        var token = "dt-" + Guid.NewGuid().ToString("N");

        Assert.True(validator.CanDownload(Request(token, "10.1.2.3")));
        // Reporting the block to the cloud fails here (nothing listens); the download is refused all the same.
        Assert.False(validator.CanDownload(Request(token, "10.9.9.9")));
        // An empty caller address throws ArgumentNullException instead of returning false.
        Assert.Throws<ArgumentNullException>(() => validator.CanDownload(Request(token, "")));
    }
}

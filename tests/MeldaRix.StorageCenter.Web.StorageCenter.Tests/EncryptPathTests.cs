/*
 * Checks that the StorageCenter site's EncryptPath handler, given a signed URL naming a network
 * share path, answers with an id that the network share connector's FileUtility decodes back into
 * the same path, and that the unsigned URL is refused with 401.
 */
using System.Net;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Tests;

[Collection("site")]
public class EncryptPathTests
{
    private readonly HttpClient _client;

    public EncryptPathTests(SiteFixture site)
    {
        _client = site.CreateClient();
    }

    [Fact]
    public async Task SignedCifsPath_AnswersAnIdTheNetworkShareConnectorTurnsBackIntoThePath()
    {
        const string path = @"\\fileserver\share\docs\report 1.docx";
        // Built and signed as 010's proxy does.
        var url = "http://localhost/EncryptPath.ashx?provider=cifs&path=" + Uri.EscapeDataString(path);

        var id = await _client.GetStringAsync(ProxyServiceHelpers.GetSignedUrl(url, true));

        Assert.Equal(path, FileUtility.GetDecryptedFolderPathById(id));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync(url)).StatusCode);
    }
}

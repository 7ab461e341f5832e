/*
 * Checks the upload-status handler of the shared site. Uploads are registered in the static
 * UploadList, and each URL is signed with ZoneSecret over its path and query. A hash that does not
 * match the URL as received gives 401.
 */
using System.Net;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Tests;

[Collection("site")]
public class UploadStatusTests
{
    private readonly SiteFixture _site;
    private readonly HttpClient _client;

    public UploadStatusTests(SiteFixture site)
    {
        _site = site;
        _client = site.CreateClient();
    }

    /// <summary>
    /// Appends h after the signed part with &amp;, so pathAndQuery must already contain a query.
    /// </summary>
    private string Signed(string pathAndQuery) =>
        pathAndQuery + "&h=" + Uri.EscapeDataString(OnPremise.Sign(new Uri("http://localhost" + pathAndQuery), _site.ZoneSecret));

    [Fact]
    public async Task UploadInProgress_ReportsItsProgress()
    {
        UploadList.AddUpload("up-progress", 100);
        UploadList.UpdateUpload("up-progress", 40);

        var body = await _client.GetStringAsync(Signed("/uploadstatus.ashx?uploadid=up-progress"));

        Assert.StartsWith("up-progress,100,40,0,", body);
    }

    [Fact]
    public async Task BadHash_IsRefused()
    {
        var response = await _client.GetAsync(Signed("/uploadstatus.ashx?uploadid=up-other").Replace("up-other&h=", "up-changed&h="));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ParameterAfterTheHash_IsRefused()
    {
        UploadList.AddUpload("up-appended", 100);

        // uploadid is added after h, outside what was signed.
        var response = await _client.GetAsync(Signed("/uploadstatus.ashx?fmt=json") + "&uploadid=up-appended");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}

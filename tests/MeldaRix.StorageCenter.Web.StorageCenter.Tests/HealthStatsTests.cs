/*
 * Checks the StorageCenter site's health report through a client from the shared "site" fixture,
 * and the XML that ApiHelper writes for a success reply holding several lists.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Tests;

[Collection("site")]
public class HealthStatsTests
{
    private readonly HttpClient _client;

    public HealthStatsTests(SiteFixture site)
    {
        _client = site.CreateClient();
    }

    [Fact]
    public async Task HealthCheck_SignedAsTheManagementWorkerSignsIt_ReportsAHealthyZone()
    {
        // Signed and read as 042's monitoring does (Utils.Sign over path and query, the Error flag of the reply).
        var url = "http://localhost/healthstats.ashx?op=healthcheck&fmt=json";
        // The signature covers the whole URL, query included; "h" is appended after signing, so it
        // is not part of the signed text.
        var body = await _client.GetStringAsync(url + "&h=" + Uri.EscapeDataString(Utils.Sign(url)));

        Assert.False(SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(body).Error, body);
        Assert.Contains("\"status\":\"Healthy\"", body);
    }

    [Fact]
    public void Xml_WritesTheItemsOfAListOfStringsOrNumbers()
    {
        var xml = MeldaRix.StorageCenter.Web.Shared.ApiCommon.ApiHelper.ConvertSuccessMultiToXml("names", new[] { "a", "b" }, "sizes", new List<int> { 1, 2 });

        // Each item is written in an element named after its list without the final "s", for
        // example names to name and sizes to size.
        Assert.Equal("<MeldaRixResponse><error>false</error><value><names><name>a</name><name>b</name></names><sizes><size>1</size><size>2</size></sizes></value></MeldaRixResponse>", xml);
    }
}

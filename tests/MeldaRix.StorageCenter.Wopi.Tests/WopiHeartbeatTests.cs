/*
 * Calls the heartbeat page through site.Client with no token or proof and expects 200 with the
 * body **OK**.
 */
using System.Net;

namespace MeldaRix.StorageCenter.Wopi.Tests;

[Collection("wopi site")]
public class WopiHeartbeatTests(WopiSite site)
{
    [Fact]
    public async Task Heartbeat_reports_OK_when_the_site_refuses_an_unsigned_file_request()
    {
        var response = await site.Client.GetAsync("/wopi/heartbeat.aspx");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("**OK**", await response.Content.ReadAsStringAsync());
    }
}

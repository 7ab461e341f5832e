using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Tests;

/// <summary>
/// The connector's check-in/check-out client against the running service: payloads encrypted with the zone secret,
/// posted to the endpoint the service recorded. Taking and releasing locks runs as the caller's Windows identity and
/// stops off Windows; these tests hold to the calls before that.
/// </summary>
[Collection("connector")]
public class CicoClientTests(ConnectorFixture connector)
{
    [Fact]
    public async Task The_service_accepts_the_connectors_encrypted_heartbeat()
    {
        var client = connector.Services.GetRequiredService<ICicoApiClient>();

        Assert.True(await client.IsAliveAsync());
    }

    [Fact]
    public async Task A_folder_without_checked_out_files_lists_none()
    {
        var cico = connector.Services.GetRequiredService<ICicoService>();

        // An empty list, not null: null is what the client gives when the service can't be reached.
        var files = await cico.GetCheckedOutFiles(ConnectorFixture.AllowedShare + @"\docs");

        Assert.NotNull(files);
        Assert.Empty(files);
    }
}

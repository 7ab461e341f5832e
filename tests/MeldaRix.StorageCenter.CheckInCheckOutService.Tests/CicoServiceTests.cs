using System.Security.Cryptography;
using System.Text;
using System.Web;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Tests;

/// <summary>
/// The /cico routes and the heartbeat task, run as far as this machine goes. Taking, releasing and
/// reading locks go on as Windows identities (the caller impersonated, the service account logged
/// on with LogonUser), which stop the jobs here; these tests hold to the steps before that.
/// </summary>
[Collection("cico")]
public class CicoServiceTests(CicoServiceFixture service)
{
    private static CicoRequestsPayload Fresh() => new() { TimeStamp = DateTime.UtcNow };

    [Fact]
    public async Task IsAlive_answers_a_fresh_request_signed_with_the_zone_secret()
    {
        var response = await service.PostAsync<bool>("/cico/IsAlive", Fresh());

        Assert.True(response.Success);
        Assert.True(response.Data);
    }

    [Fact]
    public async Task A_request_older_than_two_minutes_is_refused()
    {
        var response = await service.PostAsync<bool>("/cico/IsAlive", new CicoRequestsPayload { TimeStamp = DateTime.UtcNow.AddMinutes(-3) });

        Assert.False(response.Success);
        Assert.Equal("An error occurred", response.ErrorMessage);
    }

    [Fact]
    public async Task A_caller_without_a_signed_in_user_is_refused()
    {
        var response = await service.PostAsync<bool>("/cico/IsAlive", Fresh(), user: null);

        Assert.Equal("401", response.ErrorMessage);
    }

    [Fact]
    public async Task The_lock_of_a_file_nobody_checked_out_is_reported_missing()
    {
        var payload = Fresh();
        payload.FilePath = @"\\fileserver\share\docs\report.docx";

        var response = await service.PostAsync<LockedFileInfo>("/cico/GetLockedFileInfo", payload);

        Assert.False(response.Success);
        Assert.Equal("File not locked", response.ErrorMessage);
    }

    [Fact]
    public async Task Checked_out_files_of_a_folder_are_listed()
    {
        var payload = Fresh();
        payload.ParentPath = @"\\fileserver\share\docs";

        // Lock files are read as the service account (LogonUser): here none can be read, so none are listed.
        var response = await service.PostAsync<Dictionary<string, LockedFileInfo>>("/cico/GetCheckedOutFiles", payload);

        Assert.True(response.Success);
        Assert.Empty(response.Data);
    }

    [Fact]
    public async Task Unlock_with_the_service_account_needs_the_owner()
    {
        var payload = Fresh();
        payload.FilePath = @"\\fileserver\share\docs\report.docx";

        var response = await service.PostAsync<bool>("/cico/UnlockFileWithServiceAccount", payload);

        Assert.False(response.Success);
        Assert.Equal("Null or Invalid arguments", response.ErrorMessage);
    }

    [Fact]
    public async Task Releasing_locks_needs_a_folder()
    {
        var response = await service.PostAsync<Dictionary<string, LockedFileInfo>>("/cico/ReleaseLocksForFolderOps", Fresh());

        Assert.False(response.Success);
        Assert.Equal("Could not release locks", response.ErrorMessage);
    }

    [Fact]
    public async Task The_heartbeat_writes_the_endpoint_and_calls_the_connector_signed()
    {
        var heartbeat = service.Services.GetServices<IServiceTaskSpecification>().Single(t => t.Name == "cico-heartbeat-service-task");

        await heartbeat.ExecuteTask(CancellationToken.None);

        Assert.Contains("\"Endpoint\"", service.ReadConfigFile("cico-service.state.json"));
        var calls = service.ConnectorCalls.ToArray();
        Assert.Contains(calls, c => c.AbsolutePath == "/cifs/v3/CICO/RefreshCICOEndpoint");
        var beat = Assert.Single(calls, c => c.AbsolutePath == "/cifs/v3/CICO/GetHeartBeat");
        Assert.Equal("localhost", beat.Host);
        // h is the HMAC-SHA256 of path and query before it, keyed with the zone secret.
        var signed = beat.PathAndQuery[..beat.PathAndQuery.IndexOf("&h=", StringComparison.Ordinal)];
        var expected = Convert.ToBase64String(new HMACSHA256(Convert.FromBase64String(service.ZoneSecret)).ComputeHash(Encoding.UTF8.GetBytes(signed)));
        Assert.Equal(expected, HttpUtility.ParseQueryString(beat.Query)["h"]);
    }
}

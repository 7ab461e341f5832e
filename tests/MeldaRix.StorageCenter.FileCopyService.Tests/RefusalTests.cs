/*
 * Checks the copy task's refusals that need no server: an unsafe storage location stops the run
 * before any state is written, the transfer policy refuses plain http, other ports, address
 * literals and private addresses, the API host must be a bare DNS name under an approved domain,
 * and queue-item paths must stay inside their bucket folder. ResolveHost is replaced for parts of
 * one test and restored in a finally block.
 */
using System.Net;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.FileCopyService.Tests;

/// <summary>
/// What the copy task refuses by its own policies, with no server behind it.
/// </summary>
[Collection("worker")]
public class RefusalTests
{
    [Fact]
    public async Task UnsafeStorageLocation_StopsTheRunBeforeAnythingIsRecorded()
    {
        // The program's own folder is a protected root: nothing may be written there.
        Worker.WriteSettings(AppContext.BaseDirectory, enabled: false);
        // State is cleared so that TaskHasRun reflects only this run.
        Worker.ClearState();

        using var worker = new Worker();
        using var scope = worker.Services.CreateScope();
        // The task is taken by its component id and run directly, so it runs even though the
        // settings disable it.
        var task = scope.ServiceProvider.GetRequiredKeyedService<IServiceTask>(Product.V6.FileCopyService.FileCopyTask.Id);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => task.Execute(CancellationToken.None));
        Assert.False(Worker.TaskHasRun());
    }

    [Fact]
    public void TransferPolicy_RefusesPlainHttpOtherPortsAddressLiteralsAndPrivateAddresses()
    {
        // Each refusal shows one rule: http is refused, a port other than the default https port
        // is refused, and a literal address is refused even with https.
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateTransferUri("http://files.example.com/f"));
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateTransferUri("https://files.example.com:8443/f"));
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateTransferUri("https://127.0.0.1/f"));
        // A name is checked by every address it resolves to: loopback from the hosts file, and the private ranges.
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateTransferUri("https://localhost/f"));
        // The current hook is saved so the finally block can restore it for the other tests in the
        // collection.
        var resolve = FileCopyRequestPolicy.ResolveHost;
        try
        {
            foreach (var address in new[] { "10.1.2.3", "192.168.0.9", "172.16.4.4", "169.254.169.254", "100.64.0.1", "fd00::1" })
            {
                // Each private, link-local or shared-range address is paired with a public one, so
                // a single bad address among the results is enough for a refusal.
                FileCopyRequestPolicy.ResolveHost = _ => new[] { IPAddress.Parse("198.51.100.7"), IPAddress.Parse(address) };
                Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateTransferUri("https://files.example.com/f"));
            }
            FileCopyRequestPolicy.ResolveHost = _ => new[] { IPAddress.Parse("198.51.100.7") };
            // With only a public address the check passes and returns the parsed URI with its
            // host.
            Assert.Equal("files.example.com", FileCopyRequestPolicy.ValidateTransferUri("https://files.example.com/f").Host);
        }
        finally
        {
            FileCopyRequestPolicy.ResolveHost = resolve;
        }
    }

    [Fact]
    public void ApiHost_MustBeADnsNameUnderAnApprovedDomain()
    {
        var approved = new[] { "meldarix.test" };

        // An accepted host comes back in lower case.
        Assert.Equal("acme.meldarix.test", FileCopyRequestPolicy.ValidateSdkHost("Acme.Meldarix.Test", approved));
        // The approved domain must match at a label boundary, so a name that only ends in the same
        // letters is refused.
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateSdkHost("acme.badmeldarix.test", approved));
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateSdkHost("acme.meldarix.test:8443", approved));
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateSdkHost("127.0.0.1", approved));
        Assert.Throws<ArgumentException>(() => FileCopyRequestPolicy.ValidateSdkHost("acme.meldarix.test/x", approved));
    }

    [Fact]
    public void QueueItemPaths_ThatLeaveTheBucketFolder_AreRefused()
    {
        var storage = Path.Combine(Worker.Root, "storage-paths");
        const string account = "a0000000-0000-0000-0000-0000000000c1";

        // The bucket comes from the last segment of \s3\bk, and the backslash in the item path
        // becomes a folder: storage, persistentstorage, bk, the account and then fiabc plus the
        // extension.
        Assert.Equal(Path.Combine(storage, "persistentstorage", "bk", account, "fiabc.aenc"),
            FileCopyPathPolicy.GetDestinationPath(storage, FileCopyPathPolicy.GetBucket(@"\s3\bk"), account + @"\fiabc", ".aenc"));
        // Each path is refused as soon as a ".." segment would lead outside the bucket folder,
        // whether it is in the bucket path, the bucket name or the item path.
        Assert.Throws<InvalidPathException>(() => FileCopyPathPolicy.GetBucket(@"\s3\.."));
        Assert.Throws<InvalidPathException>(() => FileCopyPathPolicy.GetDestinationPath(storage, "bk/../other", account + @"\fiabc", ""));
        Assert.Throws<InvalidPathException>(() => FileCopyPathPolicy.GetDestinationPath(storage, "bk", account + @"\..\..\..\etc\passwd", ""));
    }
}

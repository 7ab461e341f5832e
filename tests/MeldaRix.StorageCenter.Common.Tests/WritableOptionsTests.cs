/*
 * Checks writable options end to end. Configuration managers are joined as the hosts join them:
 * one for options and one for state. Values are read from the shared and component settings,
 * changed through TryUpdate, and written back into the component's JSON file while other sections
 * are kept. Live options must see the new values. A failed change, or a file that is not JSON,
 * must leave the file byte for byte as it was. Startup validation must refuse a required option
 * that ends up empty.
 */
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MeldaRix.StorageCenter.Common.Tests;

[Collection(CommonAppFoldersCollection.Name)]
public class WritableOptionsTests
{
    // The settings every program shares; StorageCenterOptions requires these.
    private const string CommonSettings = @"{ ""storage-center"": {
        ""QueueServiceUrl"": ""http://127.0.0.1:5080/queue/"", ""TrustedTLDs"": ""local"",
        ""StorageCenterUrl"": ""http://127.0.0.1:5080/"", ""ConfigServiceUrl"": ""http://127.0.0.1:5090/"",
        ""PathSelection"": ""default"", ""PathSelectionParams"": ""none"",
        ""OriginClientIpRequestHeaderName"": ""X-Forwarded-For"", ""ClientHostIpRequestHeaderName"": ""X-Client-Host"",
        ""DownloadBlockedLogAPI"": ""http://127.0.0.1:5080/blocked"", ""MeldaRixDefaultUrl"": ""http://127.0.0.1:5070/"" } }";

    // Joined the way the compatibility layer and the hosts join it: one manager for options (the
    // defaults and common.settings.json, then the component's file), one for state, and the
    // component's options registered against them.
    private static ServiceProvider Build(Product product)
    {
        // Rewritten for every provider built, because each test runs in a fresh temp root where
        // the shared file does not exist yet.
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "common.settings.json"), CommonSettings);
        // Defaults and common.settings.json are added before the component's file, so the
        // component's values override the shared ones.
        var options = new SzcConfigurationManager(new ConfigurationManager());
        options.AddDefaultConfiguration();
        options.AddComponentConfiguration(product.StorageCenter);
        var state = new SzcConfigurationManager(new ConfigurationManager());
        state.AddComponentState(product.StorageCenter);

        // The finished managers are handed to the container before the component's options are
        // registered, so those options bind to these managers.
        return new ServiceCollection()
            .AddLogging()
            .AddConfigurationManagers(options, state)
            .AddComponentOptions(product.StorageCenter)
            .BuildServiceProvider();
    }

    [Fact]
    public void Option_is_read_changed_and_written_back()
    {
        using var root = new TempRoot();
        var product = new Product(CommonAppFolders.ConfigsFolder);
        var file = Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json");
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        // The component's section is not written yet, so the value comes from the shared settings.
        File.WriteAllText(file, "{ \"other\": { \"Keep\": 1 } }");

        using var sp = Build(product);
        var writable = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>();
        Assert.Equal("http://127.0.0.1:5080/", writable.Value.StorageCenterUrl);
        Assert.Empty(writable.Value.StorageLocation);

        // The location is given without a trailing slash; the assertions below show it is stored
        // as "/srv/b/".
        var result = writable.TryUpdate(x => x.SetStorageLocation("/srv/b"));

        Assert.True(result, result.ToString());
        var written = JsonNode.Parse(File.ReadAllText(file))!;
        Assert.Equal("/srv/b/", (string?)written["storage-center"]!["StorageLocation"]);
        // The write puts the full section into the file, including values that came only from the
        // shared settings.
        Assert.Equal("http://127.0.0.1:5080/", (string?)written["storage-center"]!["StorageCenterUrl"]);
        // Sections the options do not own must survive the rewrite.
        Assert.Equal(1, (int)written["other"]!["Keep"]!);
        // The options monitor sees the change right after the write, so the file change is picked
        // up without rebuilding the provider.
        Assert.Equal("/srv/b/", sp.GetRequiredService<IOptionsMonitor<StorageCenterOptions>>().CurrentValue.StorageLocation);
        Assert.Equal("/srv/b/", writable.Value.StorageLocation);
    }

    [Fact]
    public void Failed_change_or_broken_file_writes_nothing()
    {
        using var root = new TempRoot();
        var product = new Product(CommonAppFolders.ConfigsFolder);
        var file = Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json");
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        const string original = "{ }";
        File.WriteAllText(file, original);
        using var sp = Build(product);
        var writable = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>();

        // The zone change succeeds, but port 99999 is refused. The update is all or nothing, so
        // the zone change is not written either.
        var failed = writable.TryUpdate(x => x.SetZoneId("z2"), x => x.Proxy.SetAddressAndPort("proxy.local", "99999"));

        Assert.False(failed);
        Assert.Contains("Invalid Proxy Port", failed.FailureMessage);
        Assert.Equal(original, File.ReadAllText(file));

        // A file that no longer parses as JSON makes the update fail instead of being replaced, so
        // hand-edited content is never lost.
        File.WriteAllText(file, "not json");
        var broken = writable.TryUpdate(x => x.SetZoneId("z3"));

        Assert.False(broken);
        Assert.Equal("not json", File.ReadAllText(file));
    }

    [Fact]
    public void Startup_validation_refuses_a_missing_required_option()
    {
        using var root = new TempRoot();
        var product = new Product(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        // StorageCenterUrl is required; the component's file empties it.
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), "{ \"storage-center\": { \"StorageCenterUrl\": \"\" } }");
        using var sp = Build(product);
        var validator = new StartupValidator(sp.GetRequiredService<ILogger<StartupValidator>>(), sp.GetRequiredService<IOptionsManager>(),
            sp.GetRequiredService<IStateManager>(), sp.GetRequiredService<IOptions<ComponentRegistrationOptions>>());

        // Validate is passed as a method group. Any exception type is accepted, and only the
        // message must name the option.
        var error = Assert.ThrowsAny<Exception>(validator.Validate);

        Assert.Contains("StorageCenterUrl", error.ToString());
    }
}

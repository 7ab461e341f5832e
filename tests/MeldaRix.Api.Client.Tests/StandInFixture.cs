using System.Security.Cryptography;
using CloudApiStandIn;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.Api.Client.Tests
{
    /// <summary>The cloud API stand-in on a free port of 127.0.0.1, with one zone whose secret the tests know.</summary>
    public sealed class StandInFixture : IAsyncLifetime
    {
        public const string ZoneId = "zotest";
        /// <summary>
        /// Each fixture instance draws a fresh 32-byte secret, Base64-encoded, so nothing outside
        /// the run knows it.
        /// </summary>
        public string ZoneSecret { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        public string BaseUrl { get; private set; }
        private WebApplication _app;

        public async Task InitializeAsync()
        {
            _app = StandInApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--StandIn:ZoneId", ZoneId, "--StandIn:ZoneSecret", ZoneSecret, "--Logging:LogLevel:Default", "Warning" });
            await _app.StartAsync();
            string address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            BaseUrl = address.TrimEnd('/') + "/sf/v3";
        }

        /// <summary>The stand-in's state, for seeding what only the cloud sets.</summary>
        public Store Store => _app.Services.GetRequiredService<Store>();

        public InternalMeldaRixClient Client(string secret = null)
        {
            var client = new InternalMeldaRixClient(BaseUrl, Configuration.Default());
            // A null secret means the fixture's own, so only tests that pass one get a mismatched
            // signature.
            client.CustomAuthentication = new ZoneAuthentication(ZoneId, secret ?? ZoneSecret);
            return client;
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}

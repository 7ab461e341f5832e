// Plain stand-in for the maker's cloud API (the control plane the on-premises parts talk to). It listens
// on 127.0.0.1 (address from --urls or the Urls setting), keeps everything in memory and answers:
//   /sf/v3/...            the OData API the client replacement sends (zone-signed): Items, Users, Shares,
//                         Zones, Favorites, FileLock, DlpInfo, Accounts, StorageCenters, ConnectorSSO,
//                         EventPipeline, uploads, downloads, WopiEcosystem/wopibootstrapper
//   /getAuthID.aspx, /zone.aspx, /storagecenter.aspx, /rest/storagecenter.aspx   the v1 form posts and
//                         the zone's signed notices (recoverycomplete, copycomplete)
//   /rest/file.aspx?op=getex|download           a file's details and a link to its content (v1-signed)
//   /queue.aspx?op=list|clear&id=filecleanup    the file-cleanup list (v1-signed)
// Settings (command line or environment, "StandIn:" prefix): ZoneId, ZoneSecret (base64), AdminUser,
// AdminPassword, AdminRoles (comma-separated; default AdminZones,AdminCanAdministerCustomerAccount), Users
// (comma-separated e-mail addresses to create at start), AccountPreferences:<Name> (e.g.
// AccountPreferences:EnableStorageZoneConnectors=true), DownloadScheme (scheme of
// the file.aspx content links and of the WOPI bootstrapper's links; the request's own when unset, https
// behind a TLS front).
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CloudApiStandIn;
using MeldaRix.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

StandInApp.Build(args).Run();

namespace CloudApiStandIn
{
    /// <summary>Builds the stand-in; tests start it in-process on a free port (--urls http://127.0.0.1:0).</summary>
    public static class StandInApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(builder.Configuration["Urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }
            var store = new Store();
            builder.Services.AddSingleton(store);
            var app = builder.Build();

            string seedZone = app.Configuration["StandIn:ZoneId"];
            string seedSecret = app.Configuration["StandIn:ZoneSecret"];
            if (!string.IsNullOrEmpty(seedZone))
            {
                store.AddZone(seedZone, string.IsNullOrEmpty(seedSecret) ? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) : seedSecret);
                app.Logger.LogInformation("Zone {Zone} ready", seedZone);
            }
            foreach (string email in (app.Configuration["StandIn:Users"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                store.AddUser(email);
            }
            string adminUser = app.Configuration["StandIn:AdminUser"] ?? "admin";
            string adminPassword = app.Configuration["StandIn:AdminPassword"] ?? "admin";
            User admin = store.FindUserByEmail(adminUser) ?? store.AddUser(adminUser);
            store.Roles[admin.Id] = (app.Configuration["StandIn:AdminRoles"] ?? "AdminZones,AdminCanAdministerCustomerAccount")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            foreach (var preference in app.Configuration.GetSection("StandIn:AccountPreferences").GetChildren())
            {
                store.AccountPreferences[preference.Key] = preference.Value;
            }

            var api = new ApiHandler(store, app.Configuration["StandIn:DownloadScheme"]);
            var rest = new RestHandler(store, adminUser, adminPassword, app.Configuration["StandIn:DownloadScheme"]);

            app.Use(async (context, next) =>
            {
                string path = context.Request.Path.Value ?? string.Empty;
                if (path.StartsWith("/sf/v3", StringComparison.OrdinalIgnoreCase))
                {
                    await api.HandleAsync(context);
                    return;
                }
                if (Regex.IsMatch(path, @"^(/rest)?/(getAuthID|zone|storagecenter|queue|file)\.aspx$", RegexOptions.IgnoreCase))
                {
                    await rest.HandleAsync(context);
                    return;
                }
                await next();
            });
            app.MapGet("/", () => "Cloud API stand-in");
            return app;
        }
    }
}


namespace CloudApiStandIn
{
    internal static class Http
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() } };

        public static Task Json(HttpContext context, object value, int status = 200)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(value, Settings));
        }

        public static Task Error(HttpContext context, HttpStatusCode status, string message)
        {
            return Json(context, new { code = status.ToString(), message = new { lang = "en-US", value = message } }, (int)status);
        }

        public static async Task<string> Body(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }
    }
}

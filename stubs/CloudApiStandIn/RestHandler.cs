// Plain stand-in for the maker's cloud API: the v1 form endpoints (getAuthID.aspx, zone.aspx,
// storagecenter.aspx) and the file-cleanup list (queue.aspx), answered from the in-memory state.
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApiStandIn
{
    public class RestHandler
    {
        private readonly Store _store;
        private readonly string _adminUser;
        private readonly string _adminPassword;

        public RestHandler(Store store, string adminUser, string adminPassword)
        {
            _store = store;
            _adminUser = adminUser;
            _adminPassword = adminPassword;
        }

        public async Task HandleAsync(HttpContext context)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in context.Request.Query)
            {
                values[q.Key] = q.Value;
            }
            if (context.Request.HasFormContentType)
            {
                foreach (var f in await context.Request.ReadFormAsync())
                {
                    values[f.Key] = f.Value;
                }
            }
            string page = Path.GetFileNameWithoutExtension(context.Request.Path.Value ?? string.Empty).ToLowerInvariant();
            string op = values.GetValueOrDefault("op")?.ToLowerInvariant();

            if (page == "getauthid")
            {
                if (op == "login" && values.GetValueOrDefault("username") == _adminUser && values.GetValueOrDefault("password") == _adminPassword)
                {
                    string authId = Guid.NewGuid().ToString("N");
                    _store.AuthIds[authId] = _adminUser;
                    await Http.Json(context, new Dictionary<string, string> { ["authid"] = authId });
                }
                else
                {
                    await Http.Json(context, new Dictionary<string, string> { ["authid"] = string.Empty });
                }
                return;
            }

            if (page == "queue")
            {
                await Queue(context, values, op);
                return;
            }

            // zone.aspx and storagecenter.aspx need a login (authid), except the signed recovery notice.
            bool signedRecovery = page == "storagecenter" && op == "recoverycomplete" && ZoneSignature.CheckRest(context, _store).Zone != null;
            if (!signedRecovery && (values.GetValueOrDefault("authid") == null || !_store.AuthIds.ContainsKey(values["authid"])))
            {
                await Text(context, "ERROR: not logged in", HttpStatusCode.Unauthorized);
                return;
            }

            if (page == "zone")
            {
                await Zone(context, values, op);
            }
            else
            {
                await StorageCenter(context, values, op);
            }
        }

        private async Task Zone(HttpContext context, Dictionary<string, string> values, string op)
        {
            string id = values.GetValueOrDefault("id");
            ZoneRecord zone = id != null && _store.Zones.TryGetValue(id, out ZoneRecord z) ? z : null;
            switch (op)
            {
                case "create":
                    ZoneRecord created = _store.AddZone(Store.NewId("zo"), Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), values.GetValueOrDefault("name"));
                    await Http.Json(context, new Dictionary<string, string> { ["id"] = created.Id, ["name"] = created.Name, ["secret"] = created.Secret });
                    return;
                case "list":
                    await Http.Json(context, _store.Zones.Values.Select(x => new Dictionary<string, string> { ["id"] = x.Id, ["name"] = x.Name }));
                    return;
            }
            if (zone == null)
            {
                await Text(context, "ERROR: zone not found", HttpStatusCode.NotFound);
                return;
            }
            switch (op)
            {
                case "get":
                    await Http.Json(context, new Dictionary<string, string> { ["id"] = zone.Id, ["name"] = zone.Name, ["zonetype"] = zone.ZoneType });
                    return;
                case "getex":
                    await Http.Json(context, new Dictionary<string, string> { ["id"] = zone.Id, ["name"] = zone.Name, ["secret"] = zone.Secret });
                    return;
                case "delete":
                    _store.Zones.TryRemove(zone.Id, out _);
                    await Text(context, "SUCCESS");
                    return;
            }
            await Text(context, "ERROR: unknown op", HttpStatusCode.BadRequest);
        }

        /// <summary>Storage centers are kept as the fields posted; get answers them back.</summary>
        private async Task StorageCenter(HttpContext context, Dictionary<string, string> values, string op)
        {
            string id = values.GetValueOrDefault("id");
            switch (op)
            {
                case "create":
                case "update":
                    id ??= Store.NewId("sc");
                    var record = _store.StorageCenters.GetOrAdd(id, _ => new Dictionary<string, string>());
                    foreach (var kv in values.Where(kv => kv.Key != "op" && kv.Key != "authid" && kv.Key != "fmt"))
                    {
                        record[kv.Key] = kv.Value;
                    }
                    record["id"] = id;
                    await Http.Json(context, record);
                    return;
                case "get":
                    if (id != null && _store.StorageCenters.TryGetValue(id, out var found))
                    {
                        await Http.Json(context, found);
                        return;
                    }
                    await Text(context, "ERROR: storage center not found", HttpStatusCode.NotFound);
                    return;
                case "delete":
                    await Text(context, id != null && _store.StorageCenters.TryRemove(id, out _) ? "SUCCESS" : "ERROR: storage center not found");
                    return;
                case "recoverycomplete":
                    await Http.Json(context, new { error = false, value = values.GetValueOrDefault("opid") });
                    return;
            }
            await Text(context, "ERROR: unknown op", HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// The file-cleanup list of a zone (id=filecleanup): op=list answers the entries inserted between
        /// start and end (ticks, at most top), op=clear removes them. Both need the v1 zone signature.
        /// </summary>
        private async Task Queue(HttpContext context, Dictionary<string, string> values, string op)
        {
            var (zone, error) = ZoneSignature.CheckRest(context, _store);
            if (zone == null)
            {
                await Http.Json(context, new { error = true, errorMessage = error, errorCode = 401 }, 401);
                return;
            }
            if (!string.Equals(values.GetValueOrDefault("id"), "filecleanup", StringComparison.OrdinalIgnoreCase))
            {
                await Http.Json(context, new { error = true, errorMessage = "Unknown queue", errorCode = 404 }, 404);
                return;
            }
            long start = long.TryParse(values.GetValueOrDefault("start"), out long s) ? s : 0;
            long end = long.TryParse(values.GetValueOrDefault("end"), out long e) ? e : long.MaxValue;
            int top = int.TryParse(values.GetValueOrDefault("top"), out int t) ? t : int.MaxValue;
            object answer;
            lock (_store.Cleanup)
            {
                var window = _store.Cleanup.Where(x => x.ZoneId == zone.Id && x.InsertDate >= start && x.InsertDate < end).OrderBy(x => x.InsertDate).ToList();
                if (op == "clear")
                {
                    _store.Cleanup.RemoveAll(window.Contains);
                    answer = new { error = false, value = window.Count };
                }
                else
                {
                    answer = new { error = false, value = window.Take(top).Select(x => new { InsertDate = x.InsertDate, Data = x.Data }).ToList() };
                }
            }
            await Http.Json(context, answer);
        }

        private static Task Text(HttpContext context, string text, HttpStatusCode status = HttpStatusCode.OK)
        {
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "text/plain";
            return context.Response.WriteAsync(text);
        }
    }
}

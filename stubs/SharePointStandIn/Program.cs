// Stand-in for the SharePoint site the connector (017) talks to, on 127.0.0.1:
//   dotnet SharePointStandIn.dll --urls http://127.0.0.1:PORT --StandIn:Root=<site folder> [--StandIn:Title=<web title>]
//     [--StandIn:User=<e-mail of the user the site sees>]
// Answers: <web>/_vti_bin/standin/<op> (the client object model replacement's calls), <web>/_vti_bin/search.asmx
// (SOAP QueryEx), and GET/PUT on a file's own URL (direct reads and writes).
using System.Text;
using Newtonsoft.Json.Linq;
using SharePointStandIn;

// The site treats every request as coming from the user named in a Basic authorization header, or
// from the configured default user when there is none. It never checks a password and never
// refuses a request as unauthorized, whereas SharePoint requires each request to authenticate and
// answers 401 when it does not.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var site = new Site(app.Configuration["StandIn:Root"] ?? Path.Combine(Path.GetTempPath(), "sharepoint-standin"),
    app.Configuration["StandIn:Title"] ?? "Team Site");
string defaultUser = app.Configuration["StandIn:User"] ?? "alice@example.com";

app.Run(async context =>
{
    var request = context.Request;
    string path = Uri.UnescapeDataString(request.Path.Value ?? "/");
    string user = UserOf(request) ?? defaultUser;
    // The version header SharePoint sends with every answer (the client object model reads the server version from it).
    context.Response.Headers["MicrosoftSharePointTeamServices"] = "15.0.0.4420";
    try
    {
        const string api = "/_vti_bin/standin/";
        int at = path.IndexOf(api, StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            if (path.Substring(0, at).Trim('/').Length > 0)
            {
                // The site has one web, at its root; any other address is no web.
                throw new SiteException(404, "Not a web: " + path.Substring(0, at));
            }
            string op = path.Substring(at + api.Length);
            string url = request.Query["url"];
            JToken body = null;
            if (request.ContentLength > 0 || request.Method == "POST")
            {
                using var reader = new StreamReader(request.Body);
                string text = await reader.ReadToEndAsync();
                body = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
            JToken answer;
            lock (site.Sync)
            {
                answer = op switch
                {
                    "web" => site.Web(),
                    "object" => site.Object(url, request.Query["kind"]),
                    "children" => site.Children(url, request.Query["kind"]),
                    "folder" when request.Method == "POST" => site.CreateFolder(url),
                    "move" when request.Method == "POST" => site.Move(url, request.Query["to"], request.Query["overwrite"] == "1", user),
                    "recycle" when request.Method == "POST" => new JObject { ["id"] = site.Recycle(url, user) },
                    "checkout" when request.Method == "POST" => Done(() => site.CheckOut(url, user)),
                    "checkin" when request.Method == "POST" => Done(() => site.CheckIn(url, request.Query["comment"], user, false)),
                    "undocheckout" when request.Method == "POST" => Done(() => site.CheckIn(url, null, user, true)),
                    "update" when request.Method == "POST" => site.Update(url, body as JObject ?? new JObject(), user),
                    "list" => site.List(url),
                    "terms" => site.Terms(request.Query["set"]),
                    "term" => site.Term(request.Query["id"]),
                    _ => throw new SiteException(404, "Unknown operation " + op),
                };
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(answer.ToString());
            return;
        }
        if (path.EndsWith("/_vti_bin/search.asmx", StringComparison.OrdinalIgnoreCase) && request.Method == "POST")
        {
            using var reader = new StreamReader(request.Body);
            string envelope = await reader.ReadToEndAsync();
            string siteUrl = request.Scheme + "://" + request.Host;
            string response;
            lock (site.Sync)
            {
                response = Search.QueryEx(site, siteUrl, envelope);
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(response);
            return;
        }
        if (request.Method == "PUT")
        {
            var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            buffer.Position = 0;
            lock (site.Sync)
            {
                site.Write(path, buffer, request.Query["overwrite"] != "0", user);
            }
            context.Response.StatusCode = 201;
            return;
        }
        if (request.Method == "GET")
        {
            string file = site.DiskPath(path);
            if (!File.Exists(file))
            {
                throw new SiteException(404, "File Not Found.");
            }
            // Every file is sent as application/octet-stream, whereas SharePoint gives a file the
            // content type that matches its extension.
            context.Response.ContentType = "application/octet-stream";
            await context.Response.SendFileAsync(file);
            return;
        }
        throw new SiteException(405, "Method not allowed.");
    }
    catch (SiteException e)
    {
        context.Response.StatusCode = e.Status;
        await context.Response.WriteAsync(e.Message);
    }
    catch (IOException e)
    {
        context.Response.StatusCode = 409;
        await context.Response.WriteAsync(e.Message);
    }
});

app.Run();

static JToken Done(Action action)
{
    action();
    return new JObject { ["ok"] = true };
}

// The user a Basic authorization header names (as user@domain, or DOMAIN\user made user@domain); none without one.
static string UserOf(HttpRequest request)
{
    string header = request.Headers.Authorization;
    if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        return null;
    }
    string text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
    string name = text.Split(':')[0];
    int slash = name.IndexOf('\\');
    return name.Contains('@') ? name : (slash >= 0 ? name.Substring(slash + 1) + "@" + name.Substring(0, slash).ToLowerInvariant() : name);
}

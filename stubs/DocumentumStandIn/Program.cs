// Plain stand-in for a Documentum repository's REST services, on 127.0.0.1, over a folder on disk:
//   <root>/<repository>/<cabinet>/<folder>/.../<document>
// Each first-level folder is a repository, each second-level folder a cabinet, deeper folders are folders and files
// are documents. Object ids are a type prefix (0c cabinet, 0b folder, 09 document) and the hex of the object's path
// in its repository. Requests need HTTP Basic credentials: those in <root>/users.txt ("name:password" lines), or any
// non-empty ones when there is no such file. The current user's home cabinet is the cabinet named after the user, else
// the first one.
//   dotnet DocumentumStandIn.dll --root <folder> --urls http://127.0.0.1:<port>
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var root = Path.GetFullPath(builder.Configuration["root"] ?? Path.Combine(Path.GetTempPath(), "documentum-standin"));
Directory.CreateDirectory(root);
var app = builder.Build();
const string Json = "application/vnd.emc.documentum+json";

string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/dctm-rest";

string User(HttpContext c)
{
    string header = c.Request.Headers.Authorization;
    if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        return null;
    }
    string pair;
    try
    {
        pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
    }
    catch (FormatException)
    {
        return null;
    }
    int colon = pair.IndexOf(':');
    if (colon <= 0 || colon == pair.Length - 1)
    {
        return null;
    }
    var users = Path.Combine(root, "users.txt");
    if (File.Exists(users) && !File.ReadAllLines(users).Any(line => line.Trim() == pair))
    {
        return null;
    }
    return pair.Substring(0, colon);
}

string Id(string prefix, string relative) => prefix + Convert.ToHexString(Encoding.UTF8.GetBytes(relative)).ToLowerInvariant();

string PathOf(string repo, string id)
{
    if (id == null || id.Length < 2 || id.Length % 2 != 0)
    {
        return null;
    }
    string relative;
    try
    {
        relative = Encoding.UTF8.GetString(Convert.FromHexString(id.Substring(2)));
    }
    catch (FormatException)
    {
        return null;
    }
    var repoDir = Path.Combine(root, repo);
    var full = Path.GetFullPath(Path.Combine(repoDir, relative));
    return full.StartsWith(repoDir + Path.DirectorySeparatorChar) ? full : null;
}

string Relative(string repo, string full) => Path.GetRelativePath(Path.Combine(root, repo), full).Replace(Path.DirectorySeparatorChar, '/');

bool IsCabinet(string repo, string full) => Path.GetDirectoryName(full) == Path.Combine(root, repo);

string ObjectId(string repo, string full) =>
    Id(Directory.Exists(full) ? (IsCabinet(repo, full) ? "0c" : "0b") : "09", Relative(repo, full));

JsonObject Link(string rel, string href) => new JsonObject { ["rel"] = rel, ["href"] = href };

string Date(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'");

JsonObject Object(HttpContext c, string repo, string full)
{
    var b = Base(c) + "/repositories/" + Uri.EscapeDataString(repo);
    bool folder = Directory.Exists(full);
    bool cabinet = folder && IsCabinet(repo, full);
    string id = ObjectId(repo, full);
    string type = cabinet ? "dm_cabinet" : folder ? "dm_folder" : "dm_document";
    var info = folder ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
    var properties = new JsonObject
    {
        ["object_name"] = info.Name,
        ["r_object_id"] = id,
        ["r_object_type"] = type,
        ["r_creation_date"] = Date(info.CreationTimeUtc),
        ["r_modify_date"] = Date(info.LastWriteTimeUtc),
        ["owner_name"] = "dmadmin",
        ["a_is_hidden"] = info.Name.StartsWith("."),
        ["is_private"] = false,
    };
    var links = new JsonArray();
    string self = cabinet ? b + "/cabinets/" + id : folder ? b + "/folders/" + id : b + "/documents/" + id;
    links.Add(Link("self", self));
    links.Add(Link("edit", self));
    links.Add(Link("delete", folder ? b + "/folders/" + id : self));
    if (!cabinet)
    {
        var parent = Path.GetDirectoryName(full);
        links.Add(Link("parent", b + "/folders/" + ObjectId(repo, parent)));
        var cabinetDir = Path.Combine(root, repo, Relative(repo, full).Split('/')[0]);
        links.Add(Link("cabinet", b + "/cabinets/" + ObjectId(repo, cabinetDir)));
    }
    if (folder)
    {
        links.Add(Link("folders", b + "/folders/" + id + "/folders"));
        links.Add(Link("documents", b + "/folders/" + id + "/documents"));
    }
    else
    {
        properties["r_content_size"] = new FileInfo(full).Length;
        links.Add(Link("primary-content", b + "/documents/" + id + "/contents/content"));
        links.Add(Link("contents", b + "/documents/" + id + "/contents"));
    }
    return new JsonObject
    {
        ["name"] = "object",
        ["type"] = type,
        ["definition"] = b + "/types/" + type,
        ["properties"] = properties,
        ["links"] = links,
    };
}

JsonObject Feed(IEnumerable<JsonObject> contents)
{
    var entries = new JsonArray();
    foreach (var content in contents)
    {
        entries.Add(new JsonObject { ["title"] = content["properties"]?["object_name"]?.GetValue<string>() ?? content["name"]?.GetValue<string>(), ["content"] = content });
    }
    return new JsonObject { ["entries"] = entries };
}

IResult Answer(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), Json, Encoding.UTF8, status);

IResult Error(int status, string message) => Answer(new JsonObject { ["status"] = status, ["message"] = message }, status);

IEnumerable<string> Visible(IEnumerable<string> paths) => paths.Where(p => !Path.GetFileName(p).StartsWith(".")).OrderBy(p => p, StringComparer.Ordinal);

bool RepoExists(string repo) => !repo.Contains('/') && !repo.Contains('\\') && repo != ".." && Directory.Exists(Path.Combine(root, repo));

app.Use(async (c, next) =>
{
    if (User(c) == null)
    {
        c.Response.StatusCode = 401;
        c.Response.Headers.WWWAuthenticate = "Basic realm=\"Documentum\"";
        return;
    }
    await next();
});

app.MapGet("/dctm-rest/services", (HttpContext c) => Answer(new JsonObject
{
    ["resources"] = new JsonObject
    {
        ["about"] = new JsonObject { ["href"] = Base(c) + "/product-info" },
        ["repositories"] = new JsonObject { ["href"] = Base(c) + "/repositories" },
    }
}));

JsonObject Repository(HttpContext c, string repo, int index) => new JsonObject
{
    ["id"] = index,
    ["name"] = repo,
    ["links"] = new JsonArray
    {
        Link("self", Base(c) + "/repositories/" + Uri.EscapeDataString(repo)),
        Link("cabinets", Base(c) + "/repositories/" + Uri.EscapeDataString(repo) + "/cabinets"),
        Link("current-user", Base(c) + "/repositories/" + Uri.EscapeDataString(repo) + "/currentuser"),
    }
};

app.MapGet("/dctm-rest/repositories", (HttpContext c) =>
{
    var repos = Visible(Directory.GetDirectories(root)).Select(Path.GetFileName).ToList();
    return Answer(Feed(repos.Select((r, i) => Repository(c, r, i + 1))));
});

app.MapGet("/dctm-rest/repositories/{repo}", (HttpContext c, string repo) =>
{
    if (!RepoExists(repo))
    {
        return Error(404, "No such repository.");
    }
    var repos = Visible(Directory.GetDirectories(root)).Select(Path.GetFileName).ToList();
    return Answer(Repository(c, repo, repos.IndexOf(repo) + 1));
});

app.MapGet("/dctm-rest/repositories/{repo}/currentuser", (HttpContext c, string repo) =>
{
    if (!RepoExists(repo))
    {
        return Error(404, "No such repository.");
    }
    var user = User(c);
    var cabinets = Visible(Directory.GetDirectories(Path.Combine(root, repo))).ToList();
    var home = cabinets.FirstOrDefault(p => string.Equals(Path.GetFileName(p), user.Split('\\', '/').Last(), StringComparison.OrdinalIgnoreCase)) ?? cabinets.FirstOrDefault();
    var links = new JsonArray { Link("self", Base(c) + "/repositories/" + Uri.EscapeDataString(repo) + "/currentuser") };
    if (home != null)
    {
        links.Add(Link("default-folder", Base(c) + "/repositories/" + Uri.EscapeDataString(repo) + "/cabinets/" + ObjectId(repo, home)));
    }
    return Answer(new JsonObject { ["name"] = user, ["links"] = links });
});

app.MapGet("/dctm-rest/repositories/{repo}/cabinets", (HttpContext c, string repo) =>
    RepoExists(repo)
        ? Answer(Feed(Visible(Directory.GetDirectories(Path.Combine(root, repo))).Select(p => Object(c, repo, p))))
        : Error(404, "No such repository."));

IResult Read(HttpContext c, string repo, string id, bool wantFolder)
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    if (full == null || (wantFolder ? !Directory.Exists(full) : !File.Exists(full)))
    {
        return Error(404, "The object does not exist.");
    }
    return Answer(Object(c, repo, full));
}

app.MapGet("/dctm-rest/repositories/{repo}/cabinets/{id}", (HttpContext c, string repo, string id) => Read(c, repo, id, true));
app.MapGet("/dctm-rest/repositories/{repo}/folders/{id}", (HttpContext c, string repo, string id) => Read(c, repo, id, true));
app.MapGet("/dctm-rest/repositories/{repo}/documents/{id}", (HttpContext c, string repo, string id) => Read(c, repo, id, false));

app.MapDelete("/dctm-rest/repositories/{repo}/folders/{id}", (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    if (full == null || !Directory.Exists(full))
    {
        return Error(404, "The object does not exist.");
    }
    bool nonEmpty = Directory.EnumerateFileSystemEntries(full).Any();
    if (nonEmpty && c.Request.Query["del-non-empty"] != "true")
    {
        return Error(400, "The folder is not empty.");
    }
    Directory.Delete(full, true);
    return Results.NoContent();
});

app.MapDelete("/dctm-rest/repositories/{repo}/documents/{id}", (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    if (full == null || !File.Exists(full))
    {
        return Error(404, "The object does not exist.");
    }
    File.Delete(full);
    return Results.NoContent();
});

app.MapGet("/dctm-rest/repositories/{repo}/folders/{id}/folders", (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    return full == null || !Directory.Exists(full)
        ? Error(404, "The object does not exist.")
        : Answer(Feed(Visible(Directory.GetDirectories(full)).Select(p => Object(c, repo, p))));
});

app.MapGet("/dctm-rest/repositories/{repo}/folders/{id}/documents", (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    return full == null || !Directory.Exists(full)
        ? Error(404, "The object does not exist.")
        : Answer(Feed(Visible(Directory.GetFiles(full)).Select(p => Object(c, repo, p))));
});

string NewName(JsonNode body)
{
    var name = body?["properties"]?["object_name"]?.GetValue<string>();
    return string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == ".." ? null : name;
}

app.MapPost("/dctm-rest/repositories/{repo}/folders/{id}/folders", async (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    if (full == null || !Directory.Exists(full))
    {
        return Error(404, "The object does not exist.");
    }
    var name = NewName(await JsonNode.ParseAsync(c.Request.Body));
    if (name == null)
    {
        return Error(400, "object_name is missing or invalid.");
    }
    var target = Path.Combine(full, name);
    if (Directory.Exists(target) || File.Exists(target))
    {
        return Error(409, "An object with this name already exists.");
    }
    Directory.CreateDirectory(target);
    return Answer(Object(c, repo, target), 201);
});

app.MapPost("/dctm-rest/repositories/{repo}/folders/{id}/documents", async (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    if (full == null || !Directory.Exists(full))
    {
        return Error(404, "The object does not exist.");
    }
    if (!c.Request.HasFormContentType)
    {
        return Error(400, "A document with content is posted as multipart/form-data.");
    }
    var form = await c.Request.ReadFormAsync();
    var name = NewName(JsonNode.Parse(form["metadata"].ToString()));
    if (name == null)
    {
        return Error(400, "object_name is missing or invalid.");
    }
    var target = Path.Combine(full, name);
    if ((File.Exists(target) && c.Request.Query["overwrite"] != "True" && c.Request.Query["overwrite"] != "true") || Directory.Exists(target))
    {
        return Error(409, "An object with this name already exists.");
    }
    using (var output = File.Create(target))
    {
        var binary = form.Files.FirstOrDefault();
        if (binary != null)
        {
            await binary.CopyToAsync(output);
        }
    }
    return Answer(Object(c, repo, target), 201);
});

JsonObject Content(HttpContext c, string repo, string id, string full) => new JsonObject
{
    ["name"] = "content",
    ["properties"] = new JsonObject { ["full_content_size"] = new FileInfo(full).Length, ["parent_id"] = id },
    ["links"] = new JsonArray
    {
        Link("self", Base(c) + "/repositories/" + Uri.EscapeDataString(repo) + "/documents/" + id + "/contents/content"),
        Link("enclosure", Base(c) + "/repositories/" + Uri.EscapeDataString(repo) + "/documents/" + id + "/content-media"),
    }
};

app.MapGet("/dctm-rest/repositories/{repo}/documents/{id}/contents/content", (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    return full == null || !File.Exists(full) ? Error(404, "The object does not exist.") : Answer(Content(c, repo, id, full));
});

app.MapPost("/dctm-rest/repositories/{repo}/documents/{id}/contents", async (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    if (full == null || !File.Exists(full))
    {
        return Error(404, "The object does not exist.");
    }
    using (var output = File.Create(full))
    {
        await c.Request.Body.CopyToAsync(output);
    }
    return Answer(Content(c, repo, id, full), 201);
});

app.MapGet("/dctm-rest/repositories/{repo}/documents/{id}/content-media", (HttpContext c, string repo, string id) =>
{
    var full = RepoExists(repo) ? PathOf(repo, id) : null;
    return full == null || !File.Exists(full) ? Error(404, "The object does not exist.") : Results.File(full, "application/octet-stream");
});

app.Run();

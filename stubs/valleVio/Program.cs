// Stand-in for the valleVio service ("selbevex central": its API, its pack CDN and its sign-in page).
// It is NOT the real service: a small local web program so that runs and tests of selbevex work on this
// machine. It answers only the calls that 005_Solids/src/selbevex.Desktop/valleVio.cs makes, with the
// request and reply shapes of 005_Solids/src/valleVio/DataModels.cs. Licences are never issued here.
//
// Start:  dotnet run --project stubs/valleVio -- --urls http://127.0.0.1:PORT DATA_FOLDER
// Point the game at it (settings file): ValleVioBaseUrl = http://127.0.0.1:PORT/,
//   ValleVioCdnUrl = http://127.0.0.1:PORT/packs/, ValleVioWebUrl = http://127.0.0.1:PORT/
//
// DATA_FOLDER holds what it serves:  packs/<Name>__<productid>.toc (pack files),
//   products.json (the catalogue: a list of NGProductExtended; optional, every pack file not in it gets a
//   plain entry), images/ (product images; relative Images entries point there);
// and what it keeps:  state.json (users, tokens, granted products), users/<userid>/cloud/, users/<userid>/youtube/.
//
// Calls for tests (only these change what a user owns or approve a sign-in):
//   GET  /appconnection/<requestid>?user=NAME   approve a pending sign-in as user NAME (the page the QR code shows)
//   POST /test/grant?user=NAME&product=GUID     the user now owns that product (GetUserLicensedProducts lists it)
//   GET  /test/pending                          the sign-ins waiting for approval

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var hostArgs = new List<string>();
var dataFolder = StandInArguments.Parse(args, hostArgs);
if (dataFolder == null)
{
    Console.Error.WriteLine("usage: ValleVioStandIn --urls http://127.0.0.1:PORT DATA_FOLDER");
    return 2;
}
dataFolder = Path.GetFullPath(dataFolder);
Directory.CreateDirectory(dataFolder);

var store = new Store(dataFolder);
var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine("valleVio stand-in ready on " + string.Join(", ", app.Urls) + ", data " + dataFolder));

var json = new JsonSerializerOptions { PropertyNamingPolicy = null };
IResult Json(object o) => Results.Text(JsonSerializer.Serialize(o, json), "application/json");
// the error text that valleVio.cs turns into InvalidTokenException
IResult BadToken() => Results.Text("System.Exception: Token Not Found", "text/plain", Encoding.UTF8, 500);
string Root(HttpRequest r) => $"{r.Scheme}://{r.Host}/";
User UserOf(HttpRequest r) => store.UserForToken(r.Headers["authToken"].ToString());

// ---- sign-in ----
app.MapPost("/Auth/AppConnectRequest", async (HttpRequest r) =>
{
    var req = await JsonSerializer.DeserializeAsync<AppConnectionRequest>(r.Body, Store.ReadOptions);
    var c = new Connection { Id = Guid.NewGuid(), RequestId = req.RequestId, MachineName = req.MachineName, OS = req.OS, Requested = DateTime.Now };
    store.Connections[c.Id] = c;
    return Json(c.Id);
});

app.MapGet("/appconnection/{id}", (string id, string user) =>
{
    var c = store.FindConnection(id);
    if (c == null) return Results.Content(Page("Unknown sign-in request", "<p>No sign-in request " + WebUtility.HtmlEncode(id) + " is waiting.</p>"), "text/html", Encoding.UTF8, 404);
    if (string.IsNullOrWhiteSpace(user))
    {
        return Results.Content(Page("Log in to selbevex central",
            "<p>Sign-in request from <b>" + WebUtility.HtmlEncode(c.MachineName) + "</b> (" + WebUtility.HtmlEncode(c.OS) + ").</p>" +
            "<form method=\"get\"><label>User name <input name=\"user\" autofocus></label> <button>Approve</button></form>"), "text/html", Encoding.UTF8);
    }
    var u = store.UserByName(user.Trim());
    c.ConnectedUser = u.Id;
    return Results.Content(Page("Approved", "<p>" + WebUtility.HtmlEncode(c.MachineName) + " is now signed in as <b>" + WebUtility.HtmlEncode(u.Name) + "</b>.</p>"), "text/html", Encoding.UTF8);
});

app.MapGet("/Auth/AppLogIn", (Guid requestId, Guid connectionId) =>
{
    if (!store.Connections.TryGetValue(connectionId, out var c) || c.RequestId != requestId || c.ConnectedUser == null)
        return Results.Text("System.Exception: Connection request not approved", "text/plain", Encoding.UTF8, 404);
    var u = store.UserById(c.ConnectedUser.Value);
    c.Token ??= store.IssueToken(u);
    return Json(new AuthReturn { UserId = u.Id, Name = u.Name, AuthKey = c.Token });
});

app.MapGet("/Auth", (string authToken) =>
{
    var u = store.UserForToken(authToken);
    if (u == null) return BadToken();
    return Json(new AuthReturn { UserId = u.Id, Name = u.Name, AuthKey = authToken });
});

// ---- licences: this stand-in is no licence server ----
app.MapGet("/License", () => Results.Text("System.Exception: No licence is issued by the valleVio stand-in", "text/plain", Encoding.UTF8, 403));

app.MapGet("/License/License/GetUserLicensedProducts", (HttpRequest r) =>
{
    var u = UserOf(r);
    if (u == null) return BadToken();
    var owned = store.GrantsOf(u.Id);
    return Json(store.Catalogue(Root(r)).Where(p => owned.Contains(p.Id)).Select(p => p.AsProduct()).ToList());
});

app.MapGet("/License/License/GetChecksum/{id}", (HttpRequest r, Guid id) =>
{
    if (UserOf(r) == null) return BadToken();
    var f = store.PackFile(id);
    if (f == null) return Results.NotFound();
    using var md5 = MD5.Create();
    using var s = File.OpenRead(f);
    return Results.Text(Convert.ToHexString(md5.ComputeHash(s)).ToLowerInvariant(), "text/plain");
});

app.MapGet("/License/License/GetDownloadFileName/{id}", (HttpRequest r, Guid id) =>
{
    var u = UserOf(r);
    if (u == null) return BadToken();
    if (!store.GrantsOf(u.Id).Contains(id)) return Results.Text("System.Exception: Product not owned", "text/plain", Encoding.UTF8, 403);
    var f = store.PackFile(id);
    if (f == null) return Results.NotFound();
    return Results.Text(Path.GetFileName(f), "text/plain");
});

// ---- pack CDN ----
app.MapGet("/packs/{file}", (HttpRequest r, string file) =>
{
    var u = UserOf(r);
    if (u == null) return Results.StatusCode(403);
    var path = Path.Combine(store.PacksFolder, Path.GetFileName(file));
    if (!File.Exists(path)) return Results.NotFound();
    var id = Store.PackId(path);
    if (id == null || !store.GrantsOf(u.Id).Contains(id.Value)) return Results.StatusCode(403);
    return Results.File(path, "application/octet-stream");
});

// ---- catalogue ----
app.MapGet("/Product/Product/GetProducts", (HttpRequest r) => Json(store.Catalogue(Root(r)).Select(p => p.AsProduct()).ToList()));
app.MapGet("/Product/Product/GetExtendedProducts", (HttpRequest r) => Json(store.Catalogue(Root(r))));
app.MapGet("/images/{file}", (string file) =>
{
    var path = Path.Combine(dataFolder, "images", Path.GetFileName(file));
    if (!File.Exists(path)) return Results.NotFound();
    return Results.File(path, file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
});

// ---- cloud library, per user ----
app.MapGet("/Cloud/Cloud/GetFolder", (HttpRequest r) =>
{
    var u = UserOf(r);
    if (u == null) return BadToken();
    var files = new JsonArray();
    var folder = store.UserFolder(u.Id, "cloud");
    foreach (var f in Directory.GetFiles(folder, "*.eez").OrderBy(x => x))
    {
        var text = File.ReadAllText(f);
        var song = Store.ReadSong(text);
        var name = Path.GetFileName(f);
        files.Add(new JsonObject
        {
            ["Name"] = name,
            ["FileSystemPath"] = name,
            ["CloudPath"] = name,
            ["Size"] = text.Length,
            ["SongName"] = song?["Name"]?.DeepClone(),
            ["SongAuthor"] = song?["Author"]?.DeepClone(),
            ["BPM"] = Store.IntOf(song?["BPM"]),
            ["UID"] = song?["UID"]?.DeepClone(),
            ["LastModified"] = song?["LastModified"]?.DeepClone() ?? File.GetLastWriteTime(f).ToString("o"),
        });
    }
    return Results.Text(new JsonObject { ["Name"] = u.Name, ["FileSystemPath"] = "", ["CloudPath"] = "", ["Files"] = files, ["SubFolders"] = new JsonArray() }.ToJsonString(), "application/json");
});

app.MapGet("/Cloud/Cloud/GetFile", (HttpRequest r, string filename) =>
{
    var u = UserOf(r);
    if (u == null) return BadToken();
    var path = Path.Combine(store.UserFolder(u.Id, "cloud"), Path.GetFileName(filename ?? ""));
    if (!File.Exists(path)) return Results.NotFound();
    return Results.Text(File.ReadAllText(path), "application/octet-stream", new UTF8Encoding(false));
});

async Task<IResult> Keep(HttpRequest r, string kind)
{
    var u = UserOf(r);
    if (u == null) return BadToken();
    var upload = await JsonSerializer.DeserializeAsync<UploadModel>(r.Body, Store.ReadOptions);
    if (upload?.File == null) return Results.BadRequest();
    var song = Store.ReadSong(upload.File);
    var uid = song?["UID"]?.GetValue<string>();
    if (uid == null) return Results.BadRequest();
    var name = kind == "cloud" ? Guid.Parse(uid) + ".eez" : DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.Parse(uid) + ".eez";
    File.WriteAllText(Path.Combine(store.UserFolder(u.Id, kind), name), upload.File, new UTF8Encoding(false));
    return Results.Ok();
}
app.MapPost("/Cloud/Cloud/StoreFile", (HttpRequest r) => Keep(r, "cloud"));
app.MapPost("/Cloud/Cloud/YoutubeUpload", (HttpRequest r) => Keep(r, "youtube"));

// ---- for tests ----
app.MapPost("/test/grant", (string user, Guid product) =>
{
    var u = store.UserByName(user);
    store.Grant(u.Id, product);
    return Json(new { User = u.Name, UserId = u.Id, Product = product });
});
app.MapGet("/test/pending", () => Json(store.Connections.Values.Where(c => c.ConnectedUser == null)
    .Select(c => new { c.RequestId, ConnectionId = c.Id, c.MachineName, c.OS }).ToList()));

app.Run();
return 0;

static string Page(string title, string body) =>
    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + " (valleVio stand-in)</title></head><body><h1>" +
    WebUtility.HtmlEncode(title) + "</h1>" + body + "<p><small>valleVio stand-in on this machine, not the real service.</small></p></body></html>";

// ---- shapes (as in valleVio.DataModels) ----
class AppConnectionRequest { public Guid Id { get; set; } public Guid RequestId { get; set; } public string MachineName { get; set; } public string OS { get; set; } }
class AuthReturn { public Guid UserId { get; set; } public string Name { get; set; } public string AuthKey { get; set; } }
class UploadModel { public string File { get; set; } }
class Connection { public Guid Id; public Guid RequestId; public string MachineName; public string OS; public DateTime Requested; public Guid? ConnectedUser; public string Token; }
class User { public Guid Id { get; set; } public string Name { get; set; } }

class NGProduct
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string FourLetterCode { get; set; }
    public int ProductType { get; set; }
    public string SalesPitch { get; set; }
    public string SalesPitchExtended { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
    public bool IsInLauncher { get; set; }
    public string DemoMP3 { get; set; }
    public int UsageLicense { get; set; }
}
class NGLicense
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string FourLetterCode { get; set; }
    public decimal Cost { get; set; }
    public bool IsOneTime { get; set; }
    public bool AutoRenew { get; set; }
    public int? LicenseLength { get; set; }
    public bool AppearsInStore { get; set; }
}
class NGProductExtended : NGProduct
{
    public List<int> Supports { get; set; }
    public List<string> Images { get; set; }
    public User CreatedByUser { get; set; }
    public NGLicense PrimaryLicense { get; set; }
    public NGProduct AsProduct() => new NGProduct
    {
        Id = Id, Name = Name, FourLetterCode = FourLetterCode, ProductType = ProductType, SalesPitch = SalesPitch, SalesPitchExtended = SalesPitchExtended,
        CreatedBy = CreatedBy, CreatedOn = CreatedOn, IsInLauncher = IsInLauncher, DemoMP3 = DemoMP3, UsageLicense = UsageLicense
    };
}

class State
{
    public Dictionary<string, Guid> Tokens { get; set; } = new();
    public Dictionary<Guid, string> Users { get; set; } = new();
    public Dictionary<Guid, List<Guid>> Grants { get; set; } = new();
}

class Store
{
    public static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    const int LoopPack = 1; // valleVio.DataModels.ProductType.LoopPack
    readonly string folder;
    readonly object gate = new();
    State state;
    public readonly ConcurrentDictionary<Guid, Connection> Connections = new();
    public string PacksFolder => Path.Combine(folder, "packs");

    public Store(string folder)
    {
        this.folder = folder;
        var p = Path.Combine(folder, "state.json");
        state = File.Exists(p) ? JsonSerializer.Deserialize<State>(File.ReadAllText(p)) : new State();
    }

    void Save() => File.WriteAllText(Path.Combine(folder, "state.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));

    public Connection FindConnection(string id) =>
        Guid.TryParse(id, out var g) ? Connections.Values.FirstOrDefault(c => c.RequestId == g || c.Id == g) : null;

    // the same name is the same user, on every start of the stand-in
    public User UserByName(string name)
    {
        var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("valleVio stand-in user:" + name.ToLowerInvariant())));
        lock (gate)
        {
            if (!state.Users.ContainsKey(id)) { state.Users[id] = name; Save(); }
            return new User { Id = id, Name = state.Users[id] };
        }
    }

    public User UserById(Guid id) { lock (gate) return new User { Id = id, Name = state.Users[id] }; }

    public string IssueToken(User u)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        lock (gate) { state.Tokens[token] = u.Id; Save(); }
        return token;
    }

    public User UserForToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (gate) return state.Tokens.TryGetValue(token, out var id) ? new User { Id = id, Name = state.Users[id] } : null;
    }

    public HashSet<Guid> GrantsOf(Guid user) { lock (gate) return state.Grants.TryGetValue(user, out var l) ? new HashSet<Guid>(l) : new HashSet<Guid>(); }

    public void Grant(Guid user, Guid product)
    {
        lock (gate)
        {
            if (!state.Grants.TryGetValue(user, out var l)) state.Grants[user] = l = new List<Guid>();
            if (!l.Contains(product)) l.Add(product);
            Save();
        }
    }

    public string UserFolder(Guid user, string kind)
    {
        var p = Path.Combine(folder, "users", user.ToString(), kind);
        Directory.CreateDirectory(p);
        return p;
    }

    // pack files are named <Name>__<productid>.toc, as NGPackStorage.GetInstalledPacks reads them
    public static Guid? PackId(string path)
    {
        var b = Path.GetFileNameWithoutExtension(path);
        var i = b.LastIndexOf("__", StringComparison.Ordinal);
        return i >= 0 && Guid.TryParse(b.Substring(i + 2), out var g) ? g : null;
    }

    IEnumerable<string> PackFiles() => Directory.Exists(PacksFolder) ? Directory.GetFiles(PacksFolder, "*.toc") : Enumerable.Empty<string>();

    public string PackFile(Guid id) => PackFiles().FirstOrDefault(f => PackId(f) == id);

    public List<NGProductExtended> Catalogue(string root)
    {
        var p = Path.Combine(folder, "products.json");
        var list = File.Exists(p) ? JsonSerializer.Deserialize<List<NGProductExtended>>(File.ReadAllText(p), ReadOptions) : new List<NGProductExtended>();
        foreach (var f in PackFiles())
        {
            var id = PackId(f);
            if (id == null || list.Any(x => x.Id == id)) continue;
            var b = Path.GetFileNameWithoutExtension(f);
            var name = b.Substring(0, b.LastIndexOf("__", StringComparison.Ordinal)).Replace("_", " ");
            list.Add(new NGProductExtended
            {
                Id = id.Value, Name = name, FourLetterCode = Code(f), ProductType = LoopPack, SalesPitch = name, SalesPitchExtended = name, IsInLauncher = true, UsageLicense = 1,
                CreatedOn = File.GetLastWriteTime(f), Supports = new List<int> { LoopPack }, Images = new List<string>(),
                CreatedByUser = new User { Id = Guid.Empty, Name = "selbevex" },
                PrimaryLicense = new NGLicense { Id = Guid.Empty, Name = "Standard", FourLetterCode = "STND", AppearsInStore = true }
            });
        }
        foreach (var x in list)
        {
            if (x.Images != null) x.Images = x.Images.Select(i => Uri.IsWellFormedUriString(i, UriKind.Absolute) ? i : root + i.TrimStart('/')).ToList();
        }
        return list;
    }

    // the product's code, as SongData.LoadSong reads it from a channel format: the prefix (before '_') of the
    // pack's channel-type folders, the top folder of its table of contents' first entry ([Int64 length][JSON entries])
    static string Code(string toc)
    {
        using var s = File.OpenRead(toc);
        var head = new byte[8];
        s.ReadExactly(head);
        var entries = new byte[BitConverter.ToInt64(head)];
        s.ReadExactly(entries);
        return JsonNode.Parse(entries)[0]["FullPath"].GetValue<string>().Replace('\\', '/').TrimStart('/').Split('/')[0].Split('_')[0];
    }

    // a song file is the JSON of SongData, or that JSON gzipped by Funzip (one char per byte)
    public static JsonNode ReadSong(string text)
    {
        try { return JsonNode.Parse(text); }
        catch (JsonException) { }
        try
        {
            var bytes = text.Select(c => (byte)c).ToArray();
            using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gz.CopyTo(ms);
            return JsonNode.Parse(new string(ms.ToArray().Select(b => (char)b).ToArray()));
        }
        catch (Exception) { return null; }
    }

    public static int IntOf(JsonNode n)
    {
        try { return n == null ? 0 : (int)Math.Round(n.GetValue<double>()); } catch { return 0; }
    }
}

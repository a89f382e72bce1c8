// Stand-in for the EvsaVio web service, which can't be had here: only what the add-on and its
// library call, over HTTPS on 127.0.0.1. It approves every well-formed sign-in (standing in for
// the user at the authorize page), checks PKCE, issues expiring access tokens and refresh tokens,
// and stores uploads, whole or in chunks. What it issues and receives is kept in the data folder.
//
//   EvsaVioServer --port 8443 --data DIR --cert cert.pem --key key.pem
//                 [--client-id evsavioalibre] [--user NAME] [--email ADDRESS] [--token-lifetime SECONDS]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

var opt = new Dictionary<string, string>
{
    ["port"] = "8443", ["data"] = ".evsavio-server", ["cert"] = "cert.pem", ["key"] = "key.pem",
    ["client-id"] = "evsavioalibre", ["user"] = "evsavio-user", ["email"] = "user@localhost", ["token-lifetime"] = "3600",
};
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];

const long MaxBody = 200_000_000; // above ApiClient.ChunkThreshold plus the multipart framing
var store = new Store(opt["data"], TimeSpan.FromSeconds(double.Parse(opt["token-lifetime"])));
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = MaxBody);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = MaxBody;
    k.Limits.MinRequestBodyDataRate = null;
    k.Listen(IPAddress.Loopback, int.Parse(opt["port"]),
        l => l.UseHttps(X509Certificate2.CreateFromPemFile(opt["cert"], opt["key"])));
});
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} UA={ctx.Request.Headers.UserAgent}");
    await next();
});

IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
IResult Page(string title, string text) =>
    Results.Content($"<!doctype html><title>{WebUtility.HtmlEncode(title)}</title><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p>", "text/html");

app.MapGet("/panel/oauth2/authorize", (HttpRequest r) =>
{
    var q = r.Query;
    string redirect = q["redirect_uri"], challenge = q["code_challenge"];
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || q["client_id"] != opt["client-id"]
        || string.IsNullOrEmpty(challenge) || redirect == null || !Regex.IsMatch(redirect, @"^http://localhost:\d+/callback$"))
        return Results.Text("Invalid authorization request.", statusCode: 400);
    string code = store.IssueCode(new Grant(q["client_id"], redirect, q["scope"], challenge));
    string state = q.ContainsKey("state") ? "&state=" + Uri.EscapeDataString(q["state"]) : "";
    return Results.Redirect(redirect + "?code=" + Uri.EscapeDataString(code) + state);
});

app.MapPost("/api/oauth2/Token", async (HttpRequest r) =>
{
    if (!r.HasFormContentType) return Error(400, "invalid_request");
    var f = await r.ReadFormAsync();
    if (f["grant_type"] == "authorization_code")
    {
        var g = store.TakeCode(f["code"]);
        if (g == null || g.ClientId != f["client_id"] || g.RedirectUri != f["redirect_uri"]
            || Store.Challenge(f["code_verifier"]) != g.Challenge)
            return Error(400, "invalid_grant");
        return Results.Json(store.IssueTokens());
    }
    if (f["grant_type"] == "refresh_token")
    {
        if (f["client_id"] != opt["client-id"] || !store.TakeRefresh(f["refresh_token"])) return Error(400, "invalid_grant");
        return Results.Json(store.IssueTokens());
    }
    return Error(400, "unsupported_grant_type");
});

app.MapGet("/api/account/GetUser", (HttpRequest r) =>
    store.Authorized(r) ? Results.Json(new { username = opt["user"], email = opt["email"] }) : Error(401, "unauthorized"));

app.MapPost("/api/files/TempUpload", async (HttpRequest r) =>
{
    if (!store.Authorized(r)) return Error(401, "unauthorized");
    if (r.HasFormContentType)
    {
        var file = (await r.ReadFormAsync()).Files["file"];
        if (file == null) return Results.Json(new { status = false, message = "No file part." });
        return Results.Json(new { status = true, uuid = store.SaveFile(file.FileName, await Bytes(file)) });
    }
    using var body = await JsonDocument.ParseAsync(r.Body);
    if (!body.RootElement.TryGetProperty("chunkId", out var id) || id.ValueKind != JsonValueKind.Number)
        return Results.Json(new { status = false, message = "No chunkId." });
    string uuid = store.JoinChunks(id.GetInt64(), out string message);
    return uuid != null ? Results.Json(new { status = true, uuid }) : Results.Json(new { status = false, message });
});

app.MapPost("/api/files/ChunkReceive", async (HttpRequest r) =>
{
    if (!store.Authorized(r)) return Error(401, "unauthorized");
    var q = r.Query;
    var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files["file"] : null;
    if (file == null || !int.TryParse(q["i"], out int i)) return Error(400, "invalid_request");
    long id;
    if (i == 0)
    {
        if (!int.TryParse(q["chunks"], out int chunks) || !long.TryParse(q["totalsize"], out long total))
            return Error(400, "invalid_request");
        id = store.NewChunkSet(q["filename"], chunks, total);
    }
    else if (!long.TryParse(q["id"], out id) || !store.HasChunkSet(id))
        return Results.Json(new { status = false, message = "Unknown chunk id." });
    store.SaveChunk(id, i, await Bytes(file));
    return Results.Json(new { status = true, id });
});

app.MapGet("/panel", (HttpRequest r) =>
{
    string import = r.Query["import"];
    if (string.IsNullOrEmpty(import)) return Page("EvsaVio panel", "Your files: " + store.FileCount() + ".");
    var f = store.FindFile(import.StartsWith("tmp:") ? import.Substring(4) : import);
    return f == null ? Results.NotFound() : Page("Import " + f.Name, $"Importing {f.Name} ({f.Length} bytes).");
});
app.MapGet("/login-success", () => Page("Signed in", "You can close this window and return to the application."));

Console.WriteLine("EvsaVio stand-in listening on https://localhost:" + opt["port"]);
app.Run();

static async Task<byte[]> Bytes(IFormFile f)
{
    using var ms = new MemoryStream();
    await f.CopyToAsync(ms);
    return ms.ToArray();
}

record Grant(string ClientId, string RedirectUri, string Scope, string Challenge);

/// <summary>Codes, tokens, chunks and files, kept in the data folder (codes are one-time and kept in memory).</summary>
sealed class Store
{
    private readonly object _gate = new object();
    private readonly string _dir;
    private readonly TimeSpan _lifetime;
    private readonly Dictionary<string, Grant> _codes = new Dictionary<string, Grant>();
    private readonly TokenState _tokens;

    public sealed class TokenState
    {
        public Dictionary<string, DateTime> Access { get; set; } = new Dictionary<string, DateTime>();
        public HashSet<string> Refresh { get; set; } = new HashSet<string>();
    }

    public Store(string dir, TimeSpan lifetime)
    {
        _dir = dir;
        _lifetime = lifetime;
        Directory.CreateDirectory(Path.Combine(dir, "files"));
        Directory.CreateDirectory(Path.Combine(dir, "chunks"));
        string path = Path.Combine(dir, "tokens.json");
        _tokens = File.Exists(path) ? JsonSerializer.Deserialize<TokenState>(File.ReadAllText(path)) : new TokenState();
    }

    private static string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>PKCE S256: base64url(SHA-256(verifier)) without padding.</summary>
    public static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public string IssueCode(Grant g) { lock (_gate) { string c = Random(); _codes[c] = g; return c; } }

    public Grant TakeCode(string code)
    {
        lock (_gate) { return code != null && _codes.Remove(code, out var g) ? g : null; }
    }

    public object IssueTokens()
    {
        lock (_gate)
        {
            string access = Random(), refresh = Random();
            _tokens.Access[access] = DateTime.UtcNow + _lifetime;
            _tokens.Refresh.Add(refresh);
            SaveTokens();
            return new { access_token = access, refresh_token = refresh };
        }
    }

    /// <summary>A refresh token is used once: the grant issues a new one.</summary>
    public bool TakeRefresh(string token)
    {
        lock (_gate) { bool ok = token != null && _tokens.Refresh.Remove(token); if (ok) SaveTokens(); return ok; }
    }

    public bool Authorized(HttpRequest r)
    {
        string h = r.Headers.Authorization;
        if (h == null || !h.StartsWith("Bearer ")) return false;
        lock (_gate) return _tokens.Access.TryGetValue(h.Substring(7), out var expires) && expires > DateTime.UtcNow;
    }

    private void SaveTokens() => File.WriteAllText(Path.Combine(_dir, "tokens.json"), JsonSerializer.Serialize(_tokens));

    public string SaveFile(string name, byte[] data)
    {
        string uuid = Guid.NewGuid().ToString();
        string folder = Path.Combine(_dir, "files", uuid);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(name)), data);
        Console.WriteLine($"stored {name} ({data.Length} bytes) as {uuid}");
        return uuid;
    }

    public FileInfo FindFile(string uuid)
    {
        string folder = Path.Combine(_dir, "files", uuid);
        return Guid.TryParse(uuid, out _) && Directory.Exists(folder)
            ? new DirectoryInfo(folder).GetFiles().FirstOrDefault() : null;
    }

    public int FileCount() => Directory.GetDirectories(Path.Combine(_dir, "files")).Length;

    private string ChunkDir(long id) => Path.Combine(_dir, "chunks", id.ToString());

    public long NewChunkSet(string fileName, int chunks, long totalSize)
    {
        lock (_gate)
        {
            long id = Directory.GetDirectories(Path.Combine(_dir, "chunks"))
                .Select(d => long.TryParse(Path.GetFileName(d), out long n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            Directory.CreateDirectory(ChunkDir(id));
            File.WriteAllText(Path.Combine(ChunkDir(id), "meta.json"),
                JsonSerializer.Serialize(new ChunkMeta(fileName, chunks, totalSize)));
            return id;
        }
    }

    public bool HasChunkSet(long id) => File.Exists(Path.Combine(ChunkDir(id), "meta.json"));

    public void SaveChunk(long id, int index, byte[] data) => File.WriteAllBytes(Path.Combine(ChunkDir(id), index + ".part"), data);

    /// <summary>Joins the chunks in order once their count and total size match what the first chunk announced.</summary>
    public string JoinChunks(long id, out string message)
    {
        message = null;
        if (!HasChunkSet(id)) { message = "Unknown chunk id " + id + "."; return null; }
        var meta = JsonSerializer.Deserialize<ChunkMeta>(File.ReadAllText(Path.Combine(ChunkDir(id), "meta.json")));
        var parts = Enumerable.Range(0, meta.Chunks).Select(i => Path.Combine(ChunkDir(id), i + ".part")).ToList();
        if (parts.Any(p => !File.Exists(p))) { message = "Missing chunks for " + meta.FileName + "."; return null; }
        using var ms = new MemoryStream();
        foreach (string p in parts) { var b = File.ReadAllBytes(p); ms.Write(b, 0, b.Length); }
        if (ms.Length != meta.TotalSize) { message = $"Size mismatch: got {ms.Length} bytes, expected {meta.TotalSize}."; return null; }
        Directory.Delete(ChunkDir(id), true);
        return SaveFile(meta.FileName, ms.ToArray());
    }

    record ChunkMeta(string FileName, int Chunks, long TotalSize);
}

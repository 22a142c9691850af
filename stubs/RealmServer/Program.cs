// Stand-in for the realm's web origin (https://www.raldeza.info), which can't be had here. It serves
// the launcher's /api/ calls from realm.json, held in memory, and /cata/ patches and launcher
// releases from the folder given with --files. Start: dotnet run --project stubs/RealmServer --
// --urls https://127.0.0.1:5443 --files <folder>
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var realm = JsonSerializer.Deserialize<Realm>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "realm.json")), json)!;
var files = Path.GetFullPath(app.Configuration["files"] ?? ".");
var sessions = new Dictionary<string, Account>();
// Purchases already made, by account and request_key, with the message they answered.
var purchases = new Dictionary<(string, string), string>();

IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);
string Token(HttpRequest request) => request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
Account? Caller(HttpRequest request) { lock (realm) return sessions.TryGetValue(Token(request), out var account) ? account : null; }
string Sha256(string file) { using var stream = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(stream)); }
// One manifest entry: the file, its download URL and checksum, and where it goes.
Dictionary<string, string> Entry(string file, string place, string value) => new() { ["file"] = file, ["url"] = "files/" + file, ["sha256"] = Sha256(Path.Combine(files, file)), [place] = value };
string[] Served(string pattern) => Directory.GetFiles(files, pattern).Select(Path.GetFileName).Order().ToArray()!;

app.MapGet("/api/realm/status", () => { lock (realm) return new { realm.Online, Players = realm.Accounts.Sum(a => a.Characters.Count(c => c.Online)) }; });
app.MapGet("/api/launcher/news", () => new { Items = realm.News });
app.MapPost("/api/auth/login", (SignIn login) =>
{
    lock (realm)
    {
        var account = realm.Accounts.FirstOrDefault(a => a.Username.Equals(login.Login.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
        if (account == null) return Refuse(401, "Wrong account name or password.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); sessions[token] = account;
        return Results.Json(new { token, account.Username });
    }
});
app.MapPost("/api/auth/logout", (HttpRequest request) => { lock (realm) sessions.Remove(Token(request)); return Results.Json(new { }); });
app.MapGet("/api/account/me", (HttpRequest request) => Caller(request) is Account account ? Results.Json(new { account.Username, account.Characters }) : Refuse(401, "Sign in again."));
app.MapGet("/api/shop/catalog", (HttpRequest request) => { var account = Caller(request); if (account == null) return Refuse(401, "Sign in again."); lock (realm) return Results.Json(new { account.Points, account.Tokens, realm.Items }); });
app.MapPost("/api/shop/purchase", (HttpRequest request, Purchase purchase) =>
{
    var account = Caller(request); if (account == null) return Refuse(401, "Sign in again.");
    lock (realm)
    {
        // A request_key seen before answers as the first time and buys nothing more.
        if (purchases.TryGetValue((account.Username, purchase.RequestKey), out var done)) return Results.Json(new { message = done });
        var item = realm.Items.FirstOrDefault(i => i.ItemId == purchase.ItemId);
        var character = account.Characters.FirstOrDefault(c => c.Guid == purchase.CharacterGuid);
        if (item == null) return Refuse(404, "That item is not in the catalog.");
        if (character == null) return Refuse(403, "That character is not on your account.");
        if (account.Points < item.PointCost || account.Tokens < item.TokenCost) return Refuse(402, "Your balance is too low for this item.");
        account.Points -= item.PointCost; account.Tokens -= item.TokenCost;
        var message = $"{item.Name} is on its way to {character.Name} by in-game mail.";
        purchases[(account.Username, purchase.RequestKey)] = message;
        return Results.Json(new { message });
    }
});

// The patch manifest lists the folder's MPQs (and the login bridge, beside Wow.exe) as patches and
// its zips as add-ons named after the zip; its names are written as PatchService reads them.
app.MapGet("/cata/patches.json", () => Results.Json(new
{
    clientBuild = 15595, channel = "cataclysm", version = "stand-in",
    patches = Served("*.MPQ").Select(f => Entry(f, "target_folder", "Data")).Concat(Served("RALDEZA.LoginBridge.dll").Select(f => Entry(f, "target_folder", "."))),
    addons = Served("*.zip").Select(f => Entry(f, "folder", Path.GetFileNameWithoutExtension(f))),
}, new JsonSerializerOptions()));
app.MapGet("/cata/files/{name}", (string name) => name == Path.GetFileName(name) && File.Exists(Path.Combine(files, name)) ? Results.File(Path.Combine(files, name), "application/octet-stream") : Results.NotFound());
app.MapGet("/cata/launcher.json", () =>
{
    // The newest launcher-<version>.exe in the folder, if any.
    var release = Served("launcher-*.exe").Select(f => (File: f, Match: Regex.Match(f, @"^launcher-(\d+(\.\d+){1,3})\.exe$"))).Where(r => r.Match.Success)
        .OrderByDescending(r => Version.Parse(r.Match.Groups[1].Value)).FirstOrDefault();
    return release.File == null ? Results.NotFound() : Results.Json(new { version = release.Match.Groups[1].Value, url = "files/" + release.File, sha256 = Sha256(Path.Combine(files, release.File)) });
});
app.Run();

record SignIn(string Login, string Password);
record Purchase(int ItemId, int CharacterGuid, string RequestKey);
record Character(int Guid, string Name, int Level, int Race, int Class, string Guild, bool Online);
record Item(int ItemId, string Name, string Category, string Description, string Image, int PointCost, int TokenCost);
record News(string Title, string Body);
record Realm(bool Online, List<Account> Accounts, List<Item> Items, List<News> News);
class Account
{
    public string Username { get; set; } = ""; public string Password { get; set; } = "";
    public int Points { get; set; } public int Tokens { get; set; } public List<Character> Characters { get; set; } = new();
}

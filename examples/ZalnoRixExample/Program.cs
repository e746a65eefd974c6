// Example: a short tour of the ZalnoRix library against a ZalnoRix server, such as the stand-in in
// stubs/ZalnoRixServer. Usage: dotnet run --project examples/ZalnoRixExample -- [url] [admin token]
using LorroRo.Versioning;
using ZalnoRix;
using ZalnoRix.LordeRenAPI;
using ZalnoRix.VersionAPI;
using ZalnoRix.VersionAPI.History;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8080";
var settings = new ConnectionSettings
{
    IP = url,
    AdminToken = args.Length > 1 ? args[1] : "local-admin-token",
    DeprecatedEndpointHandler = uri => Console.WriteLine($"  (deprecated endpoint: {uri.AbsolutePath})"),
};

// LordeRen: an administrator logs in, elevates, then makes and lists codes.
var client = await LordeRenClient.Login(settings, "admin", "admin-pass")
    ?? throw new InvalidOperationException("The server refused the admin login.");
Console.WriteLine($"Logged in as {client.User.Username}; the session ends at {client.SessionExpiry}.");
var admin = await client.TryElevate()
    ?? throw new InvalidOperationException($"{client.User.Username} is not an administrator.");
var code = await admin.GenerateCode(25, DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds(), "Example code");
Console.WriteLine($"Generated code {code}. All codes:");
foreach (var c in await admin.GetCodes())
    Console.WriteLine($"  {c.Code}: {c.Amount} \"{c.Message}\", expires {c.Expiry?.ToString() ?? "never"}");
await client.Logout();

// Versions: current versions of a few apps.
var api = new VersionAPI(settings);
foreach (var (app, versions) in await api.GetAppVersions(["LordeRenApp", "ZalnoRix", "LorroRo"]))
    Console.WriteLine($"{app}: {versions.Version} (preview {versions.LatestExperimental?.ToString() ?? "none"}, oldest accepted {versions.OldestAccepted?.ToString() ?? "any"})");

// Publish the next patch of ZalnoRix-Client, then move its release time.
const string published_app = "ZalnoRix-Client";
var last = (await api.QueryVersionHistory(published_app)).Max(e => e.Version)!.SimpleVersion.Data;
var next = new PreviewVersion(new SimpleVersion([.. last[..^1], last[^1] + 1]));
var entry = new VersionHistoryEntry { Application = published_app, Version = next, ReleaseTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
await api.PublishVersion(entry, setLatest: true);
Console.WriteLine($"Published {published_app} {next}; latest is now {(await api.GetAppVersions(published_app)).Version}.");
await api.PublishModifiedVersion(entry with { ReleaseTimestamp = entry.ReleaseTimestamp + 3600 });
Console.WriteLine($"Moved its release to {(await api.GetHistoricVersion(published_app, next))?.ReleaseTimestamp}.");

// History: LordeRenApp releases after 1.2.0, with the changelog formats each one has.
foreach (var e in await api.QueryVersionHistory("LordeRenApp", sinceVersion: PreviewVersion.Parse("1.2.0")))
{
    var formats = new[] { ("md", e.Changelogs?.Markdown is not null), ("txt", e.Changelogs?.Plaintext is not null), ("tags", e.Changelogs?.Tags is not null) };
    Console.WriteLine($"  {e.Version} released {e.ReleaseTimestamp}, changelogs: {string.Join(", ", formats.Where(f => f.Item2).Select(f => f.Item1))}");
}

// Changelogs: one by format through GetChangelog, one through the entry's own link.
var v131 = PreviewVersion.Parse("1.3.1");
Console.WriteLine("1.3.1 changelog.md:\n" + await api.GetChangelog("LordeRenApp", v131, f => f.Markdown));
var tags = (await api.GetHistoricVersion("LordeRenApp", v131))?.Changelogs?.Tags;
Console.WriteLine("1.3.1 tags.json: " + (tags is null ? "none" : (await tags.UnfetchedChangelog.Fetch()).ToString(Newtonsoft.Json.Formatting.None)));
var missing = await api.GetChangelog("LordeRenApp", PreviewVersion.Parse("1.0.0"), f => f.Markdown);
Console.WriteLine($"1.0.0 changelog.md: {missing ?? "(format unavailable)"}");

// The legacy calls, still answered but flagged as deprecated by the server.
Console.WriteLine($"Legacy GetVersion: {api.GetVersion("LordeRenApp")}, GetOldestAcceptedVersion: {api.GetOldestAcceptedVersion("LordeRenApp")}");
var legacy = await api.GetVersionsAsync(["ZalnoRix", "LordeRenApp"]);
Console.WriteLine($"Legacy GetVersionsAsync: {string.Join(", ", legacy.Select(kv => $"{kv.Key}={kv.Value}"))}");
Console.WriteLine($"Legacy GetOldestAcceptedVersions: {string.Join(", ", api.GetOldestAcceptedVersions(["ZalnoRix"]).Select(kv => $"{kv.Key}={kv.Value}"))}");
Console.WriteLine($"GetVersion.LordeRenVersions: {(await GetVersion.LordeRenVersions(settings)).Version}, GetVersion.LordeRen: {await GetVersion.LordeRen(settings)}");

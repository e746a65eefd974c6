// Stand-in for the ZalnoRix server, for local runs and tests: app versions, version history, publishing and changelogs.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoRixServer;

internal static class VersionRoutes
{
    private static readonly Dictionary<string, string> _changelog_types = new()
    {
        ["changelog.md"] = "text/markdown",
        ["changelog.txt"] = "text/plain",
        ["tags.json"] = "application/json",
    };

    public static void MapVersionRoutes(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<ServerState>();
        var api = app.MapGroup("/apis/version");

        // Runs the action under the lock with the named app, or answers 404.
        IResult WithApp(string name, Func<App, IResult> action)
        {
            lock (state.Lock)
            {
                return state.FindApp(name) is { } found ? action(found)
                    : Reply.Error(404, "Application Not Found", $"Application '{name}' does not exist.");
            }
        }

        // The apps named in ?apps=[...] that the server knows; unknown ones are left out.
        IResult WithApps(string? apps, Func<App, JsonNode?> select, bool deprecated, HttpResponse response)
        {
            string[]? names;
            try { names = JsonSerializer.Deserialize<string[]>(apps ?? ""); }
            catch (JsonException) { names = null; }
            if (names is null) return Reply.Error(400, "Invalid App List", "apps must be a JSON array of application names.");
            if (deprecated) response.Headers["endpoint-deprecated"] = "true";
            var result = new JsonObject();
            lock (state.Lock)
            {
                foreach (var found in names.Select(state.FindApp).OfType<App>().Distinct())
                    if (select(found) is { } value) result[found.Name.ToLowerInvariant()] = value;
            }
            return Results.Json(result);
        }

        api.MapGet("/GetVersions", (string? apps, HttpResponse response) => WithApps(apps, a =>
        {
            var versions = new JsonObject { ["Version"] = a.Version };
            if (a.LatestExperimental is not null) versions["LatestExperimental"] = a.LatestExperimental;
            if (a.OldestAccepted is not null) versions["OldestAccepted"] = a.OldestAccepted;
            return versions;
        }, false, response));

        api.MapGet("/GetVersion", (string? apps, HttpResponse response)
            => WithApps(apps, a => JsonValue.Create(a.Version), true, response));

        api.MapGet("/GetOldestAccepted", (string? apps, HttpResponse response)
            => WithApps(apps, a => a.OldestAccepted is null ? null : JsonValue.Create(a.OldestAccepted), true, response));

        api.MapGet("/history/{app}/{version}", (HttpRequest request, string app, string version) => WithApp(app, a =>
            a.History.FirstOrDefault(e => e.Version == version) is { } entry
                ? Results.Json(new JsonObject { [entry.Version] = EntryJson(request, a, entry) })
                : VersionNotFound(a, version)));

        api.MapGet("/history/{app}", (HttpRequest request, string app, long? t, string? v) => WithApp(app, a =>
        {
            if (v is not null && !Versions.IsValid(v)) return InvalidVersion(v);
            var result = new JsonObject();
            foreach (var entry in a.History
                .Where(e => t is null || e.Timestamp >= t)
                .Where(e => v is null || Versions.Compare(e.Version, v) > 0)
                .OrderBy(e => e.Version, Comparer<string>.Create(Versions.Compare)))
                result[entry.Version] = EntryJson(request, a, entry);
            return Results.Json(result);
        }));

        api.MapPost("/history/{app}/{version}", (HttpRequest request, string app, string version, long? t, bool? latest) =>
            !IsAdmin(state, request) ? AdminTokenMissing() : WithApp(app, a =>
            {
                if (!Versions.IsValid(version)) return InvalidVersion(version);
                if (a.History.Count > 0 && a.History.Any(e => Versions.Segments(e.Version) != Versions.Segments(version)))
                    return Reply.Error(400, "Inconsistent Version Length",
                        $"Versions of '{a.Name}' have {Versions.Segments(a.History[0].Version)} segments, '{version}' has {Versions.Segments(version)}.");
                if (a.History.Any(e => Versions.Compare(e.Version, version) == 0))
                    return Reply.Error(409, "Version Exists", $"'{version}' is already a version of '{a.Name}'.");
                if (latest == true && a.Managed) return ManagedApp(a);
                var entry = new HistoryEntry { Version = version, Timestamp = t ?? ServerState.Now };
                a.History.Add(entry);
                if (latest == true) SetLatest(a, version);
                return Results.Json(new JsonObject { [version] = EntryJson(request, a, entry) }, statusCode: 201);
            }));

        api.MapPatch("/history/{app}/{version}", (HttpRequest request, string app, string version, long? t, bool? latest) =>
            !IsAdmin(state, request) ? AdminTokenMissing() : WithApp(app, a =>
            {
                var entry = a.History.FirstOrDefault(e => e.Version == version);
                if (entry is null) return VersionNotFound(a, version);
                if (latest == true && a.Managed) return ManagedApp(a);
                if (t is not null) entry.Timestamp = t;
                if (latest == true) SetLatest(a, version);
                return Results.NoContent();
            }));

        api.MapGet("/history/{app}/{version}/changelogs/{format}", (string app, string version, string format) => WithApp(app, a =>
        {
            var entry = a.History.FirstOrDefault(e => e.Version == version);
            if (entry is null) return VersionNotFound(a, version);
            if (!_changelog_types.TryGetValue(format, out var type) || !entry.Changelogs.TryGetValue(format, out var changelog))
                return Reply.Error(404, "Changelog Format Unavailable", $"'{version}' has no '{format}' changelog.");
            var content = changelog.Content.ValueKind is JsonValueKind.String ? changelog.Content.GetString()! : changelog.Content.GetRawText();
            return Results.Text(content, type + "; charset=utf-8");
        }));
    }

    /// <summary>
    /// The changelog URIs are absolute and built from the request's own host, so they point back at
    /// whichever address the client used.
    /// </summary>
    private static JsonObject EntryJson(HttpRequest request, App app, HistoryEntry entry)
    {
        var changelogs = new JsonObject();
        foreach (var (format, changelog) in entry.Changelogs)
            changelogs[format] = new JsonObject
            {
                ["uri"] = $"{request.Scheme}://{request.Host}/apis/version/history/{app.Name.ToLowerInvariant()}/{entry.Version}/changelogs/{format}",
                ["modified"] = changelog.Modified,
            };
        return new JsonObject { ["timestamp"] = entry.Timestamp, ["changelogs"] = changelogs };
    }

    // A release becomes the app's Version, a pre-release its LatestExperimental.
    private static void SetLatest(App app, string version)
    {
        if (Versions.IsPreview(version)) app.LatestExperimental = version;
        else app.Version = version;
    }

    private static bool IsAdmin(ServerState state, HttpRequest request)
        => request.Headers["ZalnoRix-Admin-Token"].Contains(state.AdminToken);

    private static IResult AdminTokenMissing() => Reply.Error(401, "Invalid Admin Token", "This route needs the ZalnoRix-Admin-Token header.");

    private static IResult VersionNotFound(App app, string version)
        => Reply.Error(404, "Version Not Found", $"'{version}' is not a known version of '{app.Name}'.");

    private static IResult InvalidVersion(string version) => Reply.Error(400, "Invalid Version", $"'{version}' is not a version.");

    private static IResult ManagedApp(App app)
        => Reply.Error(422, "Managed Application", $"The latest version of '{app.Name}' cannot be set through the API.");
}

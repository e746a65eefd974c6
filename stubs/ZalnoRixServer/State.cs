// Stand-in for the ZalnoRix server, for local runs and tests: in-memory state seeded from seed.json.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZalnoRixServer;

public sealed class User
{
    public Guid Uuid { get; set; } = Guid.NewGuid();
    public required string Username { get; set; }
    public required string Password { get; set; }
    public int Balance { get; set; }
    public bool Admin { get; set; }
    public string Flags { get; set; } = "";
    public string? Pin { get; set; }
    /// <summary>
    /// Devices that logged in to this user with the password; only they may use the PIN.
    /// </summary>
    [JsonIgnore] public HashSet<string> Devices { get; } = [];
}

public sealed class Code
{
    [JsonPropertyName("code")] public required string Text { get; set; }
    public int Value { get; set; }
    public string Message { get; set; } = "";
    public long? Expiry { get; set; }
    [JsonIgnore] public Guid? ClaimedBy { get; set; }
}

public sealed class Changelog
{
    public long Modified { get; set; }
    /// <summary>
    /// A string for changelog.md and changelog.txt, a JSON object for tags.json.
    /// </summary>
    public JsonElement Content { get; set; }
}

public sealed class HistoryEntry
{
    public required string Version { get; set; }
    public long? Timestamp { get; set; }
    public Dictionary<string, Changelog> Changelogs { get; set; } = [];
}

public sealed class App
{
    public required string Name { get; set; }
    public required string Version { get; set; }
    public string? LatestExperimental { get; set; }
    public string? OldestAccepted { get; set; }
    /// <summary>
    /// A managed app's latest version is set by the server's owners, never through the API.
    /// </summary>
    public bool Managed { get; set; }
    public List<HistoryEntry> History { get; set; } = [];
}

public sealed class Session
{
    public required Guid User { get; init; }
    public long Expiry { get; set; }
}

public sealed class ServerState
{
    public const long SessionSeconds = 30 * 60;

    /// <summary>
    /// Every route takes this lock for the whole of its read and write.
    /// </summary>
    public object Lock { get; } = new();
    public string AdminToken { get; set; } = "";
    public List<User> Users { get; set; } = [];
    public List<Code> Codes { get; set; } = [];
    public List<App> Apps { get; set; } = [];
    [JsonIgnore] public Dictionary<string, Session> Sessions { get; } = [];

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static ServerState Load(string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        return JsonSerializer.Deserialize<ServerState>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException($"Seed file '{path}' is empty.");
    }

    public User? FindUser(string? username)
        => Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public User? FindUser(Guid uuid) => Users.FirstOrDefault(u => u.Uuid == uuid);

    public App? FindApp(string name) => Apps.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    public (string id, Session session) NewSession(User user)
    {
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var session = new Session { User = user.Uuid, Expiry = Now + SessionSeconds };
        Sessions[id] = session;
        return (id, session);
    }

    /// <summary>
    /// The user of a live session, or null for a missing, ended or expired one.
    /// </summary>
    public User? SessionUser(string? id)
    {
        if (id is null || !Sessions.TryGetValue(id, out var session)) return null;
        if (session.Expiry <= Now)
        {
            Sessions.Remove(id);
            return null;
        }
        return FindUser(session.User);
    }

    public string NewCodeText()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string text;
        do
        {
            var chars = RandomNumberGenerator.GetItems<char>(alphabet, 12);
            text = $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}";
        } while (Codes.Any(c => c.Text == text));
        return text;
    }
}

/// <summary>
/// Plain version strings such as "1.3.1" or "1.4.0-preview.1": a dotted numeric release, then an
/// optional pre-release part that sorts before that release.
/// </summary>
public static partial class Versions
{
    [GeneratedRegex(@"^\d+(\.\d+)*(-[0-9A-Za-z]+(\.[0-9A-Za-z]+)*)?$")]
    private static partial Regex Shape();

    public static bool IsValid(string? version) => version is not null && Shape().IsMatch(version);

    public static int Segments(string version) => version.Split('-', 2)[0].Split('.').Length;

    public static bool IsPreview(string version) => version.Contains('-');

    public static int Compare(string a, string b)
    {
        var (a_core, a_pre) = Split(a);
        var (b_core, b_pre) = Split(b);
        for (int i = 0; i < Math.Max(a_core.Length, b_core.Length); i++)
        {
            int result = (i < a_core.Length ? a_core[i] : 0).CompareTo(i < b_core.Length ? b_core[i] : 0);
            if (result != 0) return result;
        }
        // A release sorts after its own pre-releases.
        if (a_pre is null || b_pre is null) return (a_pre is null ? 1 : 0) - (b_pre is null ? 1 : 0);
        for (int i = 0; i < Math.Min(a_pre.Length, b_pre.Length); i++)
        {
            bool a_num = ulong.TryParse(a_pre[i], out var x), b_num = ulong.TryParse(b_pre[i], out var y);
            int result = a_num && b_num ? x.CompareTo(y)
                : a_num != b_num ? (a_num ? -1 : 1)
                : string.CompareOrdinal(a_pre[i], b_pre[i]);
            if (result != 0) return result;
        }
        return a_pre.Length.CompareTo(b_pre.Length);
    }

    private static (ulong[] core, string[]? pre) Split(string version)
    {
        var parts = version.Split('-', 2);
        return (parts[0].Split('.').Select(ulong.Parse).ToArray(), parts.Length > 1 ? parts[1].Split('.') : null);
    }
}

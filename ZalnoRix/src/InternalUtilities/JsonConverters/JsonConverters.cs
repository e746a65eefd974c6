/*
 * Read-only Newtonsoft.Json converters that turn server JSON into an AppVersions value and into a
 * list of version history entries with their changelog formats. AppVersionsConverter reads one
 * flat object of version strings. VersionHistoryEntryCollectionConverter walks an object keyed by
 * version and passes each entry's "changelogs" object to the nested KnownChangelogsConverter,
 * which gets the same Requester. Each ReadJson returns null for a JSON null token, and each
 * WriteJson throws.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using ZalnoRix.Exceptions;
using ZalnoRix.VersionAPI;
using ZalnoRix.VersionAPI.History;
using LorroRo.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalnoRix.InternalUtilities.JsonConverters;
// The converters build the experimental changelog types, as VersionHistoryEntry does.
#pragma warning disable VersionAPI_ChangelogAPI

[ExcludeFromCodeCoverage]
internal sealed class AppVersionsConverter : JsonConverter
{
    public override bool CanRead => true;
    /// <summary>
    /// With CanWrite false, Newtonsoft never routes serialization here, so WriteJson only throws if
    /// it is called directly.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(
        JsonWriter writer,
        object? value,
        JsonSerializer serializer)
    {
        throw new InvalidOperationException("This converter can only read!");
    }

    public override object? ReadJson(
        JsonReader reader,
        Type objectType,
        object? existingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var token = JObject.Load(reader);

        // "Version" is treated as required. The other two keys are optional and become null
        // properties when they are absent or null.
        var latest = token.Value<string?>("Version")!;
        // The experimental version is parsed with PreviewVersion, while the other two are parsed
        // with SimpleVersion.
        var experimental = token.Value<string?>("LatestExperimental");
        var oldest = token.Value<string?>("OldestAccepted");

        return new AppVersions
        {
            Version = SimpleVersion.Parse(latest),
            LatestExperimental = experimental is not null ? PreviewVersion.Parse(experimental) : null,
            OldestAccepted = oldest is not null ? SimpleVersion.Parse(oldest) : null
        };
    }

    public override bool CanConvert(Type objectType)
    => typeof(AppVersions).IsAssignableFrom(objectType);
}

[ExcludeFromCodeCoverage]
internal sealed class VersionHistoryEntryCollectionConverter(string appName, Requester requester)
: JsonConverter
{
    /// <summary>
    /// The JSON does not carry the application name, so this value is copied into every entry
    /// built.
    /// </summary>
    private readonly string _appName = appName;
    /// <summary>
    /// Passed to each KnownChangelogsConverter so that every Format it builds holds this requester.
    /// </summary>
    private readonly Requester _requester = requester;

    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override void WriteJson(
        JsonWriter writer,
        object? value,
        JsonSerializer serializer)
    {
        throw new InvalidOperationException("This converter can only read!");
    }

    public override object? ReadJson(
        JsonReader reader,
        Type objectType,
        object? existingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var versionObjects = JObject.Load(reader);

        var entries = new List<VersionHistoryEntry>();

        // Each property name is a version string. For example, {"1.2.0": {"timestamp": 5,
        // "changelogs": {...}}} yields one entry with Version parsed from "1.2.0" and
        // ReleaseTimestamp 5. Entries keep the JSON property order.
        foreach (var versionProperty in versionObjects.Properties())
        {
            // A version without a "changelogs" object aborts the whole read with
            // ClientFailureException. A missing "timestamp" only leaves ReleaseTimestamp null.
            var versionValue = versionProperty.Value.Value<JObject?>("changelogs") ?? throw new ClientFailureException(
                "Missing 'changelogs' object in response JSON!");

            // The changelogs object is turned back into text and deserialized with a fresh
            // KnownChangelogsConverter, so the requester reaches the formats.
            var entry = new VersionHistoryEntry
            {
                Version = PreviewVersion.Parse(versionProperty.Name),
                Application = _appName,
                ReleaseTimestamp = versionProperty.Value.Value<long?>("timestamp"),
                Changelogs = JsonConvert.DeserializeObject<KnownChangelogs>(
                    versionValue.ToString(),
                    new KnownChangelogsConverter(_requester)) ?? throw new ClientFailureException(
                        "Failed to parse 'changelogs' object in response JSON!")
            };
            entries.Add(entry);
        }

        // An empty JSON object yields an empty immutable array, not null.
        return entries.ToImmutableArray();
    }

    public override bool CanConvert(Type objectType)
    => typeof(IEnumerable<VersionHistoryEntry>).IsAssignableFrom(objectType);

    private sealed class KnownChangelogsConverter(Requester requester)
    : JsonConverter
    {
        private readonly Requester _requester = requester;

        public override bool CanRead => true;
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        => typeof(KnownChangelogs).IsAssignableFrom(objectType);

        public override void WriteJson(
            JsonWriter writer,
            object? value,
            JsonSerializer serializer)
        {
            throw new InvalidOperationException("This converter can only read!");
        }

        public override object? ReadJson(
            JsonReader reader,
            Type objectType,
            object? existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var formatsObject = JObject.Load(reader);

            // Each format stays null unless its object passes ValidateChangelogObject.
            KnownChangelogs.Format<string>? markdown = null;
            KnownChangelogs.Format<string>? plaintext = null;
            KnownChangelogs.Format<JObject>? tags = null;

            // The keys are file names. A missing or non-object key gives null, which validation
            // leaves as null.
            var markdownObject = formatsObject.Value<JObject?>("changelog.md");
            var plaintextObject = formatsObject.Value<JObject?>("changelog.txt");
            var tagsObject = formatsObject.Value<JObject?>("tags.json");

            // The object is passed by ref because validation may set it to null. The checks below
            // must therefore test the validated variable, not the raw JSON.
            ValidateChangelogObject(ref markdownObject, out var markdownProperties);
            ValidateChangelogObject(ref plaintextObject, out var plaintextProperties);
            ValidateChangelogObject(ref tagsObject, out var tagsProperties);

            // The null-forgiving access on the properties holds because validation sets the object
            // and its properties both non-null or both null.
            if (markdownObject is not null)
            {
                markdown = new KnownChangelogs.Format<string>(
                    _requester,
                    KnownChangelogs.DefinedFormats.StringHandler(KnownChangelogs.DefinedFormats.MarkdownMime),
                    markdownProperties!.Value.uri,
                    markdownProperties!.Value.modified);
            }

            if (plaintextObject is not null)
            {
                plaintext = new KnownChangelogs.Format<string>(
                    _requester,
                    KnownChangelogs.DefinedFormats.StringHandler(KnownChangelogs.DefinedFormats.PlaintextMime),
                    plaintextProperties!.Value.uri,
                    plaintextProperties!.Value.modified);
            }

            if (tagsObject is not null)
            {
                tags = new KnownChangelogs.Format<JObject>(
                    _requester,
                    KnownChangelogs.DefinedFormats.JsonHandler(),
                    tagsProperties!.Value.uri,
                    tagsProperties!.Value.modified);
            }

            return new KnownChangelogs
            {
                Markdown = markdown,
                Plaintext = plaintext,
                Tags = tags
            };
        }

        /// <summary>
        /// On return, obj is non-null exactly when properties holds a value. Callers rely on this
        /// pairing.
        /// </summary>
        private static void ValidateChangelogObject(ref JObject? obj, out (string uri, long modified)? properties)
        {
            properties = null;

            if (obj is null)
            {
                return;
            }

            // A format object missing either field is dropped instead of throwing. For example,
            // {"uri": "a"} with no "modified" sets obj to null, so that format ends up null in
            // KnownChangelogs.
            if (obj.Value<string?>("uri") is null || obj.Value<long?>("modified") is null)
            {
                obj = null;
                return;
            }

            properties = (obj.Value<string>("uri")!, obj.Value<long>("modified"));
        }
    }
}
#pragma warning restore VersionAPI_ChangelogAPI

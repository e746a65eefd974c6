/*
 * Holds one version-history entry: version, application, an optional timestamp and changelogs,
 * with the last two under explicit JSON keys.
 */
using System;
using LorroRo.Versioning;
using Newtonsoft.Json;

using System.Diagnostics.CodeAnalysis;

namespace ZalnoRix.VersionAPI.History;
#pragma warning disable VersionAPI_ChangelogAPI
public record VersionHistoryEntry
{
    public required PreviewVersion Version { get; init; }
    public required string Application { get; init; }
    [JsonProperty("timestamp")]
    public long? ReleaseTimestamp { get; init; } = null;
    [JsonProperty("changelogs")]
    [Experimental("VersionAPI_ChangelogAPI")]
    public KnownChangelogs? Changelogs { get; init; } = new();
}
#pragma warning restore VersionAPI_ChangelogAPI

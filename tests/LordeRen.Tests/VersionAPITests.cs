using System.Net;
using LorroRo.Versioning;
using Xunit;
using ZalnoRix;
using ZalnoRix.Exceptions;
using ZalnoRix.VersionAPI;
using ZalnoRix.VersionAPI.History;

namespace LordeRen.Tests;

[Collection("server")]
public class VersionAPITests(ServerFixture fixture)
{
    /// <summary>
    /// A null url falls back to the shared server, and a null deprecated becomes a handler that
    /// ignores the reported Uri, so only the legacy-call test records reports.
    /// </summary>
    private VersionAPI Api(string? url = null, string? token = null, Action<Uri>? deprecated = null)
        => new(new ConnectionSettings { IP = url ?? fixture.BaseUrl, AdminToken = token, DeprecatedEndpointHandler = deprecated ?? (_ => { }) });

    private static PreviewVersion V(string text) => PreviewVersion.Parse(text);

    [Fact]
    public async Task AppVersions_ComeFromTheServer_AndLeaveOutUnknownApps()
    {
        var versions = await Api().GetAppVersions(["LordeRenApp", "LorroRo", "NoSuchApp"]);

        // The keys come back lower-cased, yet the next lines index with mixed-case names, so
        // lookups must ignore case; NoSuchApp is left out rather than mapped to a null entry.
        Assert.Equal(["lorderenapp", "lorroro"], versions.Keys.Order());
        Assert.Equal(SimpleVersion.Parse("1.3.1"), versions["LordeRenApp"].Version);
        Assert.Equal(V("1.4.0-preview.1"), versions["LordeRenApp"].LatestExperimental);
        Assert.Null(versions["LorroRo"].OldestAccepted);
        Assert.Equal(SimpleVersion.Parse("1.1.0"), (await GetVersion.ZalnoRixVersions(new ConnectionSettings { IP = fixture.BaseUrl })).Version);
    }

#pragma warning disable CS0612, CS0618
    /// <summary>
    /// CS0612 and CS0618 are the obsolete-member warnings raised by the legacy calls below.
    /// </summary>
    [Fact]
    public async Task LegacyVersionCalls_AnswerAndReportTheDeprecatedEndpoint()
    {
        var reported = new List<string>();
        var api = Api(deprecated: uri => reported.Add(uri.AbsolutePath));

        Assert.Equal(SimpleVersion.Parse("1.3.1"), await api.GetVersionAsync("LordeRenApp"));
        Assert.Equal(SimpleVersion.Parse("1.0.0"), api.GetOldestAcceptedVersion("LordeRenApp"));
        Assert.Equal(SimpleVersion.Parse("2.0.0"), api.GetVersions(["ZalnoRix-Server"])["ZalnoRix-Server"]);
        // One report per call, in call order: GetVersions reports the same GetVersion endpoint as
        // GetVersionAsync, and the call on the next line is not recorded because its settings
        // carry no handler.
        Assert.Equal(["/apis/version/GetVersion", "/apis/version/GetOldestAccepted", "/apis/version/GetVersion"], reported);
        Assert.Equal(SimpleVersion.Parse("1.0.0"), await GetVersion.LordeRenOldestAccepted(new ConnectionSettings { IP = fixture.BaseUrl }));
    }
#pragma warning restore CS0612, CS0618

    [Fact]
    public async Task HistoricVersion_HoldsItsChangelogs_AndUnknownIsNull()
    {
        var entry = await Api().GetHistoricVersion("LordeRenApp", V("1.3.0"));

        Assert.Equal(V("1.3.0"), entry!.Version);
        Assert.Equal(1719792000, entry.ReleaseTimestamp);
        Assert.NotNull(entry.Changelogs!.Markdown);
        Assert.Null(entry.Changelogs.Plaintext);
        // An unknown version gives null here, whereas GetChangelog throws NotFoundException for
        // it.
        Assert.Null(await Api().GetHistoricVersion("LordeRenApp", V("9.9.9")));
    }

    /// <summary>
    /// Traced rows: version 1.3.0 alone leaves only later entries, so the version filter is
    /// exclusive; the timestamp equal to 1.3.0's own release still includes 1.3.0, so the timestamp
    /// filter is inclusive; both filters together narrow to the preview alone; no filters give the
    /// whole history in ascending order.
    /// </summary>
    [Theory]
    [InlineData(null, "1.3.0", "1.3.1 1.4.0-preview.1")]
    [InlineData(1719792000L, null, "1.3.0 1.3.1 1.4.0-preview.1")]
    [InlineData(1704067200L, "1.3.1", "1.4.0-preview.1")]
    [InlineData(null, null, "1.0.0 1.1.0 1.2.0 1.3.0 1.3.1 1.4.0-preview.1")]
    public async Task HistoryQuery_FiltersBySinceTimestampAndVersion(long? since, string? version, string expected)
    {
        var entries = await Api().QueryVersionHistory("LordeRenApp", since, version is null ? null : V(version));

        Assert.Equal(expected, string.Join(' ', entries.Select(e => e.Version)));
    }

    [Fact]
    public async Task Changelogs_AreFetchedByFormatAndByLink()
    {
        var api = Api();

        // The selector picks which changelog format to fetch for the version.
        Assert.StartsWith("# 1.3.1", await api.GetChangelog("LordeRenApp", V("1.3.1"), f => f.Markdown));
        Assert.StartsWith("Fixed session expiry", await api.GetChangelog("LordeRenApp", V("1.3.1"), f => f.Plaintext));
        var tags = (await api.GetHistoricVersion("LordeRenApp", V("1.3.1")))!.Changelogs!.Tags;
        // The tags changelog is a link fetched separately, returning JSON whose "tags" array is
        // read here.
        Assert.Equal("bugfix", (await tags.UnfetchedChangelog.Fetch())["tags"]![0]!.ToString());
        // A version without a tags changelog gives null, unlike an unknown version or app, which
        // throws.
        Assert.Null(await api.GetChangelog("LordeRenApp", V("1.0.0"), f => f.Tags));
    }

    [Theory]
    [InlineData("LordeRenApp", "9.9.9")]
    [InlineData("NoSuchApp", "1.0.0")]
    public async Task Changelog_OfAnUnknownVersionOrApp_IsNotFound(string app, string version)
    {
        await Assert.ThrowsAsync<NotFoundException>(() => Api().GetChangelog(app, V(version), f => f.Markdown));
    }

    [Fact]
    public async Task PublishedVersion_BecomesLatest_AndPatchMovesItsRelease()
    {
        // A fresh server, since this test writes to the version history.
        await using var server = await fixture.StartFresh();
        var api = Api(server.BaseUrl, server.AdminToken);
        var entry = new VersionHistoryEntry { Application = "ZalnoRix-Client", Version = V("1.2.0"), ReleaseTimestamp = 1750000000 };

        await api.PublishVersion(entry, setLatest: true);
        Assert.Equal(SimpleVersion.Parse("1.2.0"), (await api.GetAppVersions("ZalnoRix-Client")).Version);
        Assert.Equal(1750000000, (await api.GetHistoricVersion("ZalnoRix-Client", V("1.2.0")))!.ReleaseTimestamp);

        // The with expression copies the record with a new timestamp; patching replaces the stored
        // entry's timestamp in place.
        await api.PublishModifiedVersion(entry with { ReleaseTimestamp = 1760000000 });
        Assert.Equal(1760000000, (await api.GetHistoricVersion("ZalnoRix-Client", V("1.2.0")))!.ReleaseTimestamp);

        // A second API on the same supplied client sends the admin token once, not twice.
        var shared = new ConnectionSettings { IP = server.BaseUrl, AdminToken = server.AdminToken, BaseHttpClient = new HttpClient() };
        // The discarded instance makes the next VersionAPI the second one built on the same
        // HttpClient, which is the case the comment above describes.
        _ = new VersionAPI(shared);
        await new VersionAPI(shared).PublishVersion(entry with { Version = V("1.3.0") });
        Assert.NotNull(await api.GetHistoricVersion("ZalnoRix-Client", V("1.3.0")));
    }

    /// <summary>
    /// Each row gives: patch or publish, the app, the version, whether to set it latest, whether to
    /// send the admin token, and the exception expected; without the token the call is
    /// unauthorized, and patching a version or app the server lacks is not found.
    /// </summary>
    [Theory]
    [InlineData(false, "ZalnoRix-Client", "1.2", false, true, typeof(ArgumentException))]
    [InlineData(false, "LordeRenApp", "1.5.0", true, true, typeof(InvalidOperationException))]
    [InlineData(false, "ZalnoRix-Client", "1.1.0", false, true, typeof(ConflictException))]
    [InlineData(false, "ZalnoRix-Client", "1.2.0", false, false, typeof(UnauthorizedActionException))]
    [InlineData(true, "ZalnoRix-Client", "1.9.0", false, true, typeof(NotFoundException))]
    [InlineData(true, "NoSuchApp", "1.0.0", false, true, typeof(NotFoundException))]
    [InlineData(true, "LordeRenApp", "1.3.1", true, true, typeof(InvalidOperationException))]
    public async Task PublishAndPatch_RefuseWhatTheServerRefuses(bool patch, string app, string version, bool latest, bool token, Type expected)
    {
        await using var server = await fixture.StartFresh();
        var api = Api(server.BaseUrl, token ? server.AdminToken : null);
        var entry = new VersionHistoryEntry { Application = app, Version = V(version) };
        // The snapshot joins every entry as version@timestamp and appends the current version, so
        // any change to an entry or to latest alters it; NoSuchApp is never queried and snapshots
        // as null.
        async Task<string?> History() => app == "NoSuchApp" ? null
            : string.Join(' ', (await api.QueryVersionHistory(app)).Select(e => $"{e.Version}@{e.ReleaseTimestamp}")) + (await api.GetAppVersions(app)).Version;
        var before = await History();

        // Given a Type, xUnit's ThrowsAsync requires that exact exception type, not a subclass of
        // it.
        await Assert.ThrowsAsync(expected, () => patch ? api.PublishModifiedVersion(entry, latest) : api.PublishVersion(entry, latest));
        // A refused call changes nothing.
        Assert.Equal(before, await History());
    }
}

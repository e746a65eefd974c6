/*
 * A client for the server's version endpoints, built around one Requester created from the
 * connection settings. Each public call follows the same path: build a path and an optional query
 * string, send it, and wrap any exception from sending in ConnectionFailedException. It then turns
 * known error responses into specific exceptions, validates the status and parses the body.
 * History calls deserialize entries through a converter that is given the app name and the
 * requester. Changelog calls pick a ChangelogFormat entry and let its handler read the reply. The
 * obsolete methods reach older endpoints and return a VersionSet, and their synchronous variants
 * block on the async ones.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using ZalnoRix.Exceptions;
using ZalnoRix.InternalUtilities;
using ZalnoRix.VersionAPI.History;
using LorroRo.Versioning;
using Newtonsoft.Json;

namespace ZalnoRix.VersionAPI;

#region VersionResolutionTypes

/// <summary>
/// This class is only used by deprecated methods. Please migrate to the new version API methods.
/// </summary>
[Obsolete("This class is only used by deprecated methods. Please migrate to the new version API methods.")]
public sealed class VersionSet : Dictionary<string, IVersion>
{
    /// <summary>
    /// Keys are stored lowercased, and a value that SimpleVersion cannot parse is kept as a null
    /// entry rather than dropped. Two keys that differ only by case collide, and the Add in the
    /// catch then throws out of the constructor.
    /// </summary>
    internal VersionSet(VersionSetString versionSetStr)
    {
        foreach ((string key, string value) in versionSetStr)
        {
            try
            {
                Add(key.ToLower(), SimpleVersion.Parse(value));
            }
            catch
            {
                Add(key.ToLower(), null);
            }
        }
    }
    /// <summary>
    /// Lowercases the key before lookup, so "AppA" and "appa" find the same entry; an absent key
    /// throws KeyNotFoundException from the base dictionary.
    /// </summary>
    public IVersion this[string key] => base[key.ToLower()];
}

/// <summary>
/// This class is only used by deprecated methods. Please migrate to the new version API methods.
/// </summary>
[Obsolete("This class is only used by deprecated methods. Please migrate to the new version API methods.")]
internal sealed class VersionSetString : Dictionary<string, string>
{
    public VersionSetString() { }
    private VersionSetString(Dictionary<string, string> dict) : base(dict) { }
    /// <summary>
    /// Copies the entries of the given dictionary into a new instance.
    /// </summary>
    internal static VersionSetString FromDictionary(Dictionary<string, string> dict)
    {
        return new VersionSetString(dict);
    }
}

#endregion

public sealed class VersionAPI(ConnectionSettings settings)
{
    private ConnectionSettings _settings { get; } = settings;
    /// <summary>
    /// Shared by every request below; history converters and changelog formats are also handed this
    /// requester, so their later fetches use the same connection settings.
    /// </summary>
    private Requester _requester { get; } = new(settings);

    public async Task<AppVersionCollection> GetAppVersions(IEnumerable<string> appNames)
    {
        // The names become a JSON array and the whole text is lowercased, so ["AppA","b"] is sent
        // as ?apps=["appa","b"].
        var appSelector = JsonConvert.SerializeObject(appNames);
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Get, "apis/version/GetVersions", $"?apps={appSelector.ToLower()}");
        }
        catch (Exception e)
        {
            // Any failure while sending, not only a network error, is reported as
            // ConnectionFailedException, with the original kept as the inner exception.
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        await response.ValidateStatus(200);
        // The raw body is handed to AppVersionCollection, which does the parsing.
        return new AppVersionCollection(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Unwraps a single-name query. Single throws unless the collection holds exactly one entry,
    /// and Value takes the versions of that entry.
    /// </summary>
    public async Task<AppVersions> GetAppVersions(string appName) => (await GetAppVersions([appName])).Single().Value;

    public async Task<VersionHistoryEntry?> GetHistoricVersion(string app, PreviewVersion version)
    {
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Get, $"apis/version/history/{app.ToLower()}/{version}");
        }
        catch (Exception e)
        {
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        // 404 is accepted here because it means the version is unknown, which this method reports
        // as null.
        await response.ValidateStatus([200, 404]);

        if (response.StatusCode is HttpStatusCode.NotFound) return null;

        var body = await response.Content.ReadAsStringAsync();
        try
        {
            var settings = new JsonSerializerSettings();
            // A fresh converter is built for each call because it takes the app name and requester
            // in its constructor.
            settings.Converters.Add(new InternalUtilities.JsonConverters.VersionHistoryEntryCollectionConverter(app, this._requester));
            // The server replies with an array. Single throws when it holds zero or several
            // entries, and that error, like malformed JSON, is rethrown as ClientFailureException
            // carrying the body.
            return JsonConvert.DeserializeObject<ImmutableArray<VersionHistoryEntry>>(body, settings).Single();
        }
        catch (Exception e)
        {
            throw new ClientFailureException("Failed to parse JSON response body! Got JSON: " + body, e);
        }
    }

    public async Task<ImmutableArray<VersionHistoryEntry>> QueryVersionHistory(string app, long? sinceTimestamp = null,
        PreviewVersion? sinceVersion = null)
    {
        StringBuilder querySelector = new StringBuilder("?");
        // The ampersand is added only when a version follows: t=100 with version 1.2 gives
        // ?t=100&v=1.2, while only the version gives ?v=1.2.
        if (sinceTimestamp != null) querySelector.Append($"t={sinceTimestamp}{(sinceVersion == null ? string.Empty : "&")}");
        if (sinceVersion != null) querySelector.Append($"v={sinceVersion.ToString()}");
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Get, "apis/version/history/" + app.ToLower(),
                sinceTimestamp != null || sinceVersion != null ? querySelector.ToString() : null);
        }
        catch (Exception e)
        {
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        await response.ValidateStatus(200);

        var body = await response.Content.ReadAsStringAsync();
        var settings = new JsonSerializerSettings();
        settings.Converters.Add(new InternalUtilities.JsonConverters.VersionHistoryEntryCollectionConverter(app, this._requester));
        // Unlike in GetHistoricVersion, deserialization errors here are not wrapped and reach the
        // caller as Json.NET throws them.
        return JsonConvert.DeserializeObject<ImmutableArray<VersionHistoryEntry>>(body, settings);
    }

    /// <summary>
    /// Entrypoint for publishing a new version to the history API.
    /// <seealso cref="PublishModifiedVersion"/>
    /// </summary>
    /// <param name="newVersion"></param>
    /// <param name="setLatest"></param>
    [Experimental("VersionAPI_PublishVersionAPI")]
    public async Task PublishVersion(VersionHistoryEntry newVersion, bool setLatest = false)
    {
        // The entry supplies the app, the version and an optional release timestamp; the app is
        // lowercased and the version text becomes the last path segment.
        string app = newVersion.Application;
        long? timestamp = newVersion.ReleaseTimestamp;
        PreviewVersion version = newVersion.Version;
        StringBuilder querySelector = new StringBuilder("?");
        // Same query scheme as QueryVersionHistory: timestamp 1000 with setLatest gives
        // ?t=1000&latest=True, since a bool formats as True; setLatest false adds no latest
        // parameter.
        if (timestamp != null) querySelector.Append($"t={timestamp}{(setLatest ? "&" : string.Empty)}");
        if (setLatest) querySelector.Append($"latest={setLatest}");
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Post, $"apis/version/history/{app.ToLower()}/{version.ToString()}",
                timestamp.HasValue || setLatest ? querySelector.ToString() : null, logErrorResponse: true);
        }
        catch (Exception e)
        {
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        // Checked before ValidateStatus so that this specific 400 becomes an ArgumentException;
        // the error body is read only when the status is 400.
        if (response.StatusCode is HttpStatusCode.BadRequest &&
            await response.Content.ReadAsErrorResponseBodyAsync() is
                { Title: "Inconsistent Version Length" } err)
        {
            throw new ArgumentException(err.Details ?? "Wrong amount of version segments for the given application!");
        }

        // 201 means the version was created; 422 is let through only so that it can be turned into
        // the exception below.
        await response.ValidateStatus([201, 422]);

        if (response.StatusCode is HttpStatusCode.UnprocessableEntity)
        {
            throw new InvalidOperationException("Attempted to set the latest version for a managed app.");
        }
    }

    /// <summary>
    /// Entrypoint for modifying the release timestamp and/or latest flag of
    /// a given version.
    /// Will throw if given a version not registered with the server.
    /// <seealso cref="PublishVersion"/>
    /// </summary>
    /// <param name="modifiedVersion"></param>
    /// <param name="setLatest"></param>
    [Experimental("VersionAPI_PublishVersionAPI")]
    public async Task PublishModifiedVersion(VersionHistoryEntry modifiedVersion, bool setLatest = false)
    {
        string app = modifiedVersion.Application;
        long? timestamp = modifiedVersion.ReleaseTimestamp;
        PreviewVersion version = modifiedVersion.Version;
        StringBuilder querySelector = new StringBuilder("?");
        if (timestamp != null) querySelector.Append($"t={timestamp}{(setLatest ? "&" : string.Empty)}");
        if (setLatest) querySelector.Append($"latest={setLatest}");
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Patch, $"apis/version/history/{app.ToLower()}/{version.ToString()}",
                timestamp.HasValue || setLatest ? querySelector.ToString() : null, logErrorResponse: true);
        }
        catch (Exception e)
        {
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        // A 404 can mean either an unknown version or an unknown application, and the error title
        // decides which message is used. An unreadable body falls back to the application message.
        if (response.StatusCode is HttpStatusCode.NotFound)
        {
            var err = await response.Content.ReadAsErrorResponseBodyAsync();
            if (err is { Title: "Version Not Found" })
            {
                throw new NotFoundException(err.Details ?? $"'{version}' is not a know version of '{app}'!");
            }
            throw new NotFoundException(err?.Details ?? $"Application '{app}' does not exist!");
        }

        // 204 is success. A 404 never gets past the block above, so of the listed codes only 422
        // is left to map below.
        await response.ValidateStatus([204, 404, 422]);

        if (response.StatusCode is HttpStatusCode.UnprocessableEntity)
        {
            throw new InvalidOperationException("Attempted to set the latest version for a managed app.");
        }
    }

    /// <summary>
    /// Retrieves a specific given version and returns the given content
    /// represented by the selectable format.
    /// This method will return `default` if the client does not specify which
    /// type to return as a formatSelector that returns <c>default</c> can still
    /// be passed as a parameter to this method.
    /// This method will also return `default` if it fails to locate the changelog
    /// the server does not return it for them. For this reason this method will
    /// throw an exception if you give it an application or version that is not
    /// known by the server.
    /// </summary>
    /// <param name="app">The name of the application. This method will automatically convert the name to lowercase.</param>
    /// <param name="version">The version of the application whose changelog is being requested.</param>
    /// <param name="formatSelector">
    /// A function that given a <c>ChangelogFormat.Selectable&lt;TResult&gt;</c> object
    /// that can be used to select the format the changelog should be returned in.
    /// </param>
    /// <typeparam name="TResult"></typeparam>
    /// <exception cref="NotFoundException"></exception>
    /// <exception cref="ClientFailureException"></exception>
    [Experimental("VersionAPI_ChangelogAPI")]
    public async Task<TResult> GetChangelog<TResult>(string app, PreviewVersion version, Func<ChangelogFormat, ChangelogFormat.Selectable<TResult>> formatSelector)
    {
        // The selector is applied to the shared ChangelogFormat instance. Its FormatName becomes
        // the last path segment and its Handler reads a 200 reply.
        ChangelogFormat.Selectable<TResult> format = formatSelector.Invoke(ChangelogFormat.Instance);
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Get, $"apis/version/history/{app.ToLower()}/{version.ToString()}/changelogs/{format.FormatName}", logErrorResponse: true);
        }
        catch (Exception e)
        {
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        await response.ValidateStatus([200, 404]);

        if (response.StatusCode is HttpStatusCode.NotFound)
        {
            // A 404 must carry an error body with a title; without one the reply cannot be
            // classified.
            if (await response.Content.ReadAsErrorResponseBodyAsync() is not { Title: string title })
                throw new ClientFailureException("The server returned a 404, but the client could not parse the response!");
            switch (title)
            {
                case "Changelog Format Unavailable":
                    // An unavailable format is not treated as an error, and the caller gets
                    // default, which is null for both string and JObject.
                    return default!;
                case "Application Not Found":
                    throw new NotFoundException($"Application: '{app}' does not exist!");
                case "Version Not Found":
                    throw new NotFoundException($"Could not find a version with the version number: '{version}'!");
                default:
                    throw new ClientFailureException($"The client does not know how to handle a 404 with the title: '{title}'!");
            }
        }

        // The handler checks the Content-Type against the chosen format before reading, so a
        // mismatched reply throws ClientFailureException.
        return await format.Handler(response);
    }

#pragma warning disable BAPI0001
    [Obsolete]
    private async Task<VersionSet> LegacyVersionRequestAsync(string[] versions, bool oldestAccepted)
    {
        string req = JsonConvert.SerializeObject(versions);
        HttpResponseMessage response;
        try
        {
            response = await _requester.SendRequestAsync(HttpMethod.Get,
                "apis/version/" + (oldestAccepted ? "GetOldestAccepted" : "GetVersion"),
                 "?apps=" + req.ToLower()
            );
        }
        catch (Exception e)
        {
            throw new ConnectionFailedException("Failed to connect to the server.", e);
        }

        // A 404 is accepted, and its body is then parsed the same way as a 200 body.
        await response.ValidateStatus([200, 404]);

        string body = await response.Content.ReadAsStringAsync();
        return GetLegacyVersionSet(body);
    }

    #region GetVersions

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(IEnumerable<string>) instead.")]
    public async Task<VersionSet> GetVersionsAsync(string[] versions) => await LegacyVersionRequestAsync(versions, false);

    [Obsolete]
    [ExcludeFromCodeCoverage]
    private static VersionSet GetLegacyVersionSet(string body)
    {
        try
        {
            // A body of JSON null deserializes to null, which gives an empty set instead.
            return new VersionSet(JsonConvert.DeserializeObject<VersionSetString>(body) ?? new VersionSetString());
        }
        catch (Exception e)
        {
            throw new ClientFailureException("Failed to parse JSON response body.", e);
        }
    }

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(string) instead.")]
    public async Task<IVersion?> GetVersionAsync(string version) => (await this.GetVersionsAsync([version]))[version.ToLower()];

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(IEnumerable<string>) instead.")]
    public VersionSet GetVersions(string[] versions)
    {
        try
        {
            // Task.Run moves the call to a thread-pool thread and Result blocks until it finishes.
            // Result wraps failures in AggregateException, so the catch rethrows the inner
            // exception to give callers the original exception type.
            return Task.Run(async () => await this.GetVersionsAsync(versions)).Result;
        }
        catch (Exception e)
        {
            throw e.InnerException != null ? e.InnerException : e;
        }
    }

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(string) instead.")]
    public IVersion? GetVersion(string version)
    {
        try
        {
            // Uses the same blocking pattern as GetVersions, unwrapping the inner exception in the
            // same way.
            return Task.Run(async () => await this.GetVersionAsync(version)).Result;
        }
        catch (Exception e)
        {
            throw e.InnerException != null ? e.InnerException : e;
        }
    }

    #endregion

    #region GetOldestAccepted

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(IEnumerable<string>) instead.")]
    public async Task<VersionSet> GetOldestAcceptedVersionsAsync(string[] versions) => await LegacyVersionRequestAsync(versions, true);

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(string) instead.")]
    public async Task<IVersion?> GetOldestAcceptedVersionAsync(string version) => (await GetOldestAcceptedVersionsAsync([version]))[version.ToLower()];

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(IEnumerable<string>) instead.")]
    public VersionSet GetOldestAcceptedVersions(string[] versions)
    {
        try
        {
            // Blocks on the async variant and unwraps the AggregateException as GetVersions does.
            return Task.Run(async () => await this.GetOldestAcceptedVersionsAsync(versions)).Result;
        }
        catch (Exception e)
        {
            throw e.InnerException != null ? e.InnerException : e;
        }
    }

    [Obsolete("Deprecated, use VersionAPI.GetAppVersions(string) instead.")]
    public IVersion? GetOldestAcceptedVersion(string version)
    {
        try
        {
            // Uses the same blocking and unwrapping pattern as the other synchronous wrappers.
            return Task.Run(async () => await this.GetOldestAcceptedVersionAsync(version)).Result;
        }
        catch (Exception e)
        {
            throw e.InnerException != null ? e.InnerException : e;
        }
    }

    #endregion
#pragma warning restore BAPI0001
}

/*
 * Groups connection options into a sealed record with init-only properties, so they are fixed
 * after creation. Most options have defaults, but the HTTP client and admin token start unset.
 */
using System.Diagnostics.CodeAnalysis;
using ZalnoRix.LordeRenAPI;
using LorroRo.Versioning;

namespace ZalnoRix;

public sealed record ConnectionSettings {
    public HttpClient BaseHttpClient {
        get;
        init;
    }

    public string IP {
        get;
        init;
    } = "https://api.backend.example:8443";

    public SimpleVersion ClientVersion {
        get;
        init;
    } = new(1, 1, 0);

    [Obsolete("This property was exclusively used for a header that has not been used by the server since the release of v1.1.")]
    public SimpleVersion LordeRenVersion {
        get;
        init;
    } = LordeRenClient.LatestVersion;

    /// <summary>
    /// Defaults to an empty dictionary. Init blocks replacing it, but entries can still be added
    /// later.
    /// </summary>
    public Dictionary<string, string> DefaultHeaders {
        [SuppressMessage("Usage", "CA2214:Do not call overridable methods in constructors", Justification = "No properties should have access to the dictionary in a constructor.")]
        get; init;
    } = [];

    /// <summary>
    /// The default handler does nothing, so deprecated endpoints are ignored unless a callback is
    /// supplied.
    /// </summary>
    public Action<Uri> DeprecatedEndpointHandler {
        get; init;
    } = _ => { };

    public string? AdminToken {
        get; init;
    }
}

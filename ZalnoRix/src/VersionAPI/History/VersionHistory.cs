/*
 * Describes the changelog formats the server can serve and how each format's HTTP response is
 * turned into a value. ChangelogFormat exposes one shared instance whose Selectable entries pair a
 * format file name with a response handler. A caller picks one entry: the name goes into the
 * request path and the handler reads the reply. KnownChangelogs mirrors the same three names as
 * JSON properties, each holding a Format that can build a fetch for its stored uri. DefinedFormats
 * supplies the handlers, each of which checks the Content-Type before reading the body.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using ZalnoRix.Exceptions;
using ZalnoRix.InternalUtilities;
using LorroRo.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalnoRix.VersionAPI.History;

[Experimental("VersionAPI_ChangelogAPI")]
public sealed class ChangelogFormat
{
    // whacky singleton thats exported to the user
    // to that they can see the formats; Probably want return everything.
    private ChangelogFormat() { }

    /// <summary>
    /// The only instance, since the constructor is private; callers receive it as the argument of
    /// their format selector and return one of its fields.
    /// </summary>
    internal static readonly ChangelogFormat Instance = new();

    /// <summary>
    /// The format name doubles as the last path segment of the changelog request, so "changelog.md"
    /// yields a URL ending in /changelogs/changelog.md.
    /// </summary>
    public Selectable<string> Markdown = new("changelog.md", KnownChangelogs.DefinedFormats.StringHandler(KnownChangelogs.DefinedFormats.MarkdownMime));

    public Selectable<string> Plaintext = new("changelog.txt", KnownChangelogs.DefinedFormats.StringHandler(KnownChangelogs.DefinedFormats.PlaintextMime));

    public Selectable<JObject> Tags = new("tags.json", KnownChangelogs.DefinedFormats.JsonHandler());

    /// <summary>
    /// The constructor and members are internal, so outside code can only pick one of the three
    /// predefined values and can never build its own name and handler pair.
    /// </summary>
    public sealed record Selectable<T>
    {
        internal Selectable(string formatName, AsyncHttpResponseHandler<T> handler)
        {
            this.FormatName = formatName;
            this.Handler = handler;
        }

        internal string FormatName { get; }

        internal AsyncHttpResponseHandler<T> Handler { get; }
    }
}

[Experimental("VersionAPI_ChangelogAPI")]
public record KnownChangelogs
{
    internal KnownChangelogs() { }

    /// <summary>
    /// These JSON property names match the FormatName values in ChangelogFormat, so each key in the
    /// server's listing lines up with the selectable of the same format.
    /// </summary>
    [JsonProperty("changelog.md")]
    public Format<string> Markdown { get; init; }

    [JsonProperty("changelog.txt")]
    public Format<string> Plaintext { get; init; }

    [JsonProperty("tags.json")]
    public Format<JObject> Tags { get; init; }

    [Experimental("VersionAPI_ChangelogAPI")]
    public record Format<T>
    {
        private readonly Requester _requester;

        private readonly AsyncHttpResponseHandler<T> _response_handler;
        [JsonProperty("uri")]
        private readonly string _uri;
        internal Format(Requester requester, AsyncHttpResponseHandler<T> responseHandler, string uri,
            long timestampModified)
        {
            this._uri = uri;
            this._requester = requester;
            this._response_handler = responseHandler;
            this.TimestampModified = timestampModified;
        }

        [JsonProperty("modified")]
        public long TimestampModified { get; }

        /// <summary>
        /// Builds a new FetchHandler on every read, and nothing is requested until the returned
        /// resource is fetched. Endpoint removes every occurrence of the connection settings' IP
        /// text from the stored uri, leaving the remaining path.
        /// </summary>
        public IFetchableResource<T> UnfetchedChangelog =>
            new FetchHandler<T>
            {
                Endpoint = _uri.Replace(_requester._settings.IP, string.Empty),
                HttpMethod = HttpMethod.Get,
                HandledStatusCodes = [(short)HttpStatusCode.OK], // I dont believe this will ever return !200
                Requester = _requester,
                ResponseHandler = _response_handler,
                AllowExperimental = true,
            };
    }

    internal static class DefinedFormats
    {
        internal const string MarkdownMime = "text/markdown";
        internal const string PlaintextMime = "text/plain";

        /// <summary>
        /// Returns a closure that first rejects a reply whose media type differs from the expected
        /// one, then reads the whole body as a string.
        /// </summary>
        internal static AsyncHttpResponseHandler<string> StringHandler(string expectedContentType)
        {
            return async response =>
            {
                AssertContentType(response, expectedContentType);
                return await response.Content.ReadAsStringAsync();
            };
        }

        /// <summary>
        /// The body is parsed into a JObject only after the type check; malformed JSON raises the
        /// parser's own exception rather than ClientFailureException.
        /// </summary>
        internal static AsyncHttpResponseHandler<JObject> JsonHandler()
        {
            return async response =>
            {
                AssertContentType(response, "application/json");
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            };
        }

        private static void AssertContentType(HttpResponseMessage response, string expectedContentType)
        {
            // MediaType holds the type without parameters, so "text/plain; charset=utf-8" still
            // matches "text/plain", and the comparison below also ignores case.
            var targetContent = response.Content.Headers.ContentType?.MediaType;
            if (targetContent == null) throw new ClientFailureException("Could not find or parse `Content-Type` header!");
            if (!targetContent.Equals(expectedContentType, StringComparison.OrdinalIgnoreCase))
            {
                throw new ClientFailureException($"Server returned content of type '{targetContent}', when '{expectedContentType}' was expected!");
            }
        }
    }
}

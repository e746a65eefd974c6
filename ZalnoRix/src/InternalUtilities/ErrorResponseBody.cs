/*
 * Holds an error response's status, title and detail, each required and mapped to those JSON keys.
 */
using Newtonsoft.Json;

namespace ZalnoRix.InternalUtilities;

internal record ErrorResponseBody
{
    [JsonProperty("status")]
    public required ushort Status { get; init; }

    [JsonProperty("title")]
    public required string Title { get; init; }

    /// <summary>
    /// Serialized under the singular key "detail".
    /// </summary>
    [JsonProperty("detail")]
    public required string Details { get; init; }
}

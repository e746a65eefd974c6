/*
 * Turns an HTTP error body into an ErrorResponseBody, returning null when the JSON cannot be
 * parsed or its Status is below 100.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Newtonsoft.Json;

namespace ZalnoRix.InternalUtilities;

[ExcludeFromCodeCoverage]
internal static class ErrorHandlingExtensions
{

  internal static async Task<ErrorResponseBody?> ReadAsErrorResponseBodyAsync(this HttpContent body)
  {
#pragma warning disable CA1031
    try
    {
      var response_body = JsonConvert.DeserializeObject<ErrorResponseBody?>(await body.ReadAsStringAsync());
      // A body that deserializes to null stays null. A Status under 100, such as 0, is below any
      // HTTP status code, so it is treated as no usable body.
      return response_body?.Status < 100 ? null : response_body;
    }
    catch
    {
      // There was a parsing error, so we will ignore the response.
      return null;
    }
#pragma warning restore CA1031
  }
}

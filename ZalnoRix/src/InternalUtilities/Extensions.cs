/*
 * Extensions on HTTP responses and content. ValidateStatus maps any status outside the expected
 * set to a typed exception, and reads the error body only for 403 to tell its causes apart.
 * ReadAsJObjectAsync parses a body as one JSON object. DeprecatedEndpointUsed reads the server's
 * deprecation header.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using ZalnoRix.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalnoRix.InternalUtilities;

internal static class Extensions
{
  [ExcludeFromCodeCoverage]
  internal static async Task ValidateStatus(this HttpResponseMessage response, IEnumerable<short> expectedCodes)
  {
    var status_code = (short)response.StatusCode;
    if (expectedCodes.Contains(status_code))
    {
      return;
    }

    // Deferred so that the body is read only in the 403 branch, which needs its Title and Details.
    var closure = async () => await response.Content.ReadAsErrorResponseBodyAsync();
    // Codes of 500 and up always become ServerFailureException. Below 500, any code other than
    // 401, 403, 404 or 409 breaks out to the final ClientFailureException. For example, a 200 when
    // only 201 was expected, or a 400, ends there.
    if (status_code < 500)
    {
      switch (status_code)
      {
        case 401:
          throw new UnauthorizedActionException("You are not logged in / your session has expired / you're not allowed to perform this action.");
        case 403:
          {
            var body = await closure();
            // The Title picks the exception. A null body from an unparseable response lands in the
            // null case.
            switch (body?.Title)
            {
              case "Outdated Client":
                throw new OutDatedClientException("The client does not meet the minimum version requirement for this endpoint.");
              case "HTTPS Required":
                throw new HTTPSRequiredException("The server requires the client to connect via HTTPS to perform this action.");
              case null:
                throw new ClientFailureException("The client received a 403 Forbidden response, but could not parse the body!");
              default:
                throw new ClientFailureException($"Could not handle 403 Forbidden response with title: '{body.Title}'! ({body.Details})");
            }
          }
        case 404:
          throw new NotFoundException("The server produced a 404: 'Not Found' status code.");
        case 409:
          throw new ConflictException("The server produced a 409: 'Conflict' status code.");
        default:
          break;
      }
    }
    else
    {
      throw new ServerFailureException($"Server Failure: HTTP {status_code}");
    }

    throw new ClientFailureException($"Unexpected Status Code: HTTP {status_code}");
  }

  [ExcludeFromCodeCoverage]
  internal static async Task ValidateStatus(this HttpResponseMessage response, short expectedCode)
  {
    // Wraps the single code in a one-element collection, so both overloads share the same mapping.
    await response.ValidateStatus([expectedCode]);
  }

  internal static async Task<JObject> ReadAsJObjectAsync(this HttpContent content)
  {
    var body_string = await content.ReadAsStringAsync();
    return JsonConvert.DeserializeObject<JObject>(body_string)!;
  }

  internal static bool DeprecatedEndpointUsed(this HttpResponseMessage response)
  {
    if (!response.Headers.Contains("endpoint-deprecated"))
    {
      return false;
    }

    // Single throws if the header carries more than one value.
    var value = response.Headers.GetValues("endpoint-deprecated").Single();
    // bool.TryParse ignores case, so "true" and "True" both count. A value such as "yes" counts as
    // not deprecated.
    return bool.TryParse(value, out var is_deprecated) && is_deprecated;
  }
}

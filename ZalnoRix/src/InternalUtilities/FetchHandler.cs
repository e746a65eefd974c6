/*
 * Runs one configured HTTP call and converts its response to T. Fetch sends either through
 * RequestDelegate, when one is set, or through Requester with the stored method, endpoint, query,
 * body and headers. It checks the status against HandledStatusCodes, then passes the response to
 * ResponseHandler.
 */
using System.Collections.Immutable;
using ZalnoRix.Exceptions;
using System.Net.Http;

namespace ZalnoRix.InternalUtilities;

internal sealed class FetchHandler<T> : IFetchableResource<T>
{
  public required AsyncHttpResponseHandler<T> ResponseHandler { get; init; }
  public required HttpMethod HttpMethod { get; init; }
  public required Requester Requester { get; init; }
  public required ImmutableArray<short> HandledStatusCodes { get; init; }
  public required string Endpoint { get; init; }
  public Func<FetchHandler<T>, Task<HttpResponseMessage>>? RequestDelegate { get; init; }
  public string? Query { get; init; }
  public string? Body { get; init; }
  public ImmutableDictionary<string, string> Headers { get; init; } = ImmutableDictionary<string, string>.Empty;
  public bool AllowExperimental { get; init; }

  public async Task<T> Fetch()
  {
    HttpResponseMessage response;
    if (RequestDelegate is not null)
    {
      // Exceptions from a custom delegate pass through as they are. They are not wrapped in
      // ConnectionFailedException like those of the default path.
      response = await RequestDelegate.Invoke(this);
    }
    else
    {
#pragma warning disable CA1031
      try
      {
        response = await Requester.SendRequestAsync(HttpMethod, Endpoint, Query!, Body!, headers: Headers.ToDictionary(), allowExperimental: AllowExperimental);
      }
      catch (Exception e)
      {
        throw new ConnectionFailedException("Failed to connect to server.", e);
      }
#pragma warning restore CA1031
    }

    await response.ValidateStatus(HandledStatusCodes);

    // The status is validated before this, so the handler sees only handled codes. The response is
    // disposed once the handler's task completes, so the handler must not keep it.
    using (response)
    {
      return await ResponseHandler.Invoke(response);
    }
  }
}

/*
 * Wraps one HttpClient and sends every API request in the library. The constructor either adopts
 * settings.BaseHttpClient or builds a client with the configured address and default headers, then
 * sets the version header and, when present, the admin token. SendRequestAsync builds the full URL
 * from settings.IP and attaches per-request headers. It also reports deprecated endpoints to the
 * settings' handler and can trace error bodies.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;

namespace ZalnoRix.InternalUtilities;

internal sealed class Requester : IDisposable
{
  internal ConnectionSettings _settings { get; }
  internal HttpClient _client { get; }

  internal Requester(ConnectionSettings settings)
  {
    _settings = settings;
    // A supplied client is used as it is, so its BaseAddress and default headers are left alone,
    // and Dispose still disposes it.
    if (settings.BaseHttpClient is not null)
    {
      _client = settings.BaseHttpClient;
    }
    else
    {
      _client = new();
      _client.BaseAddress = new Uri(_settings.IP);
      foreach (var header in _settings.DefaultHeaders)
      {
        _client.DefaultRequestHeaders.Add(header.Key, header.Value);
      }
    }

    // Removed first so that reusing a shared client does not add a second version or token value.
    _client.DefaultRequestHeaders.Remove("ZalnoRix-Version");
    _client.DefaultRequestHeaders.Add("ZalnoRix-Version", _settings.ClientVersion.ToString());

    if (_settings.AdminToken is not null)
    {
      _client.DefaultRequestHeaders.Remove("ZalnoRix-Admin-Token");
      _client.DefaultRequestHeaders.Add("ZalnoRix-Admin-Token", _settings.AdminToken);
    }
  }

  internal async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, string url, string query = null!, string body = null!, Dictionary<string, string> headers = null!, bool allowExperimental = false, bool logErrorResponse = false)
  {
    using var request = new HttpRequestMessage();
    var prepended_slash = url.StartsWith('/') ? "" : "/";
    var prepended_questionmark = (query is not null && !query.StartsWith('?')) ? "?" : "";
    request.RequestUri = new($"{_settings.IP}{prepended_slash}{url}{prepended_questionmark}{query}");

    // Every request carries JSON content, empty when no body is given, including GET and DELETE.
    request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json");
    request.Method = method;

    if (headers is not null)
    {
      foreach (var header in headers)
      {
        request.Headers.Add(header.Key, header.Value);
      }
    }

    if (allowExperimental)
    {
      request.Headers.Add("ZalnoRix-Experimental", bool.TrueString);
    }

    var response = await _client.SendAsync(request);
    // The handler receives the full request URI, query included.
    if (response.DeprecatedEndpointUsed())
    {
      _settings.DeprecatedEndpointHandler?.Invoke(request.RequestUri);
    }
    if (logErrorResponse && !response.IsSuccessStatusCode)
    {
      // The library has no logger, so the error body goes to trace listeners; the content is
      // buffered, so callers can still read it.
      Trace.TraceWarning($"{method} {request.RequestUri} -> HTTP {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
    }
    return response;
  }

  [ExcludeFromCodeCoverage]
  internal HttpResponseMessage SendRequest(HttpMethod method, string url, string query = null!, string body = null!)
  {
    // Blocks the calling thread until the send completes, and sends no extra headers or
    // experimental flag.
    return Task.Run(async () => await SendRequestAsync(method, url, query, body)).Result;
  }

  public void Dispose()
  {
    // Also disposes a client supplied through settings.BaseHttpClient.
    _client.Dispose();
  }
}

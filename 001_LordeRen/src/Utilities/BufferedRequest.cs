using System.Diagnostics;
using LordeRen;

namespace LordeRen.Utilities;

internal static class BufferedRequest
{
    private static HttpClient _client = new();

    public static async Task<BufferedResponse> SendAsync(HttpRequestMessage request)
    {
        await LoggingHelper.LogAsync("INFO", $"[BufferedRequest] {request.Method} {request.RequestUri}");
        long startTick = Stopwatch.GetTimestamp();
        // ResponseHeadersRead returns once the headers arrive, and the body is filled in by
        // BufferedResponse. A non-success status is not checked here.
        HttpResponseMessage response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead
        );
        TimeSpan elapsed = Stopwatch.GetElapsedTime(startTick);
        int? contentLength;
        try
        {
            // The checked cast turns a Content-Length above int.MaxValue into an overflow. That
            // case falls back to a growable stream with no preset capacity.
            contentLength = checked((int?)response.Content.Headers.ContentLength);
        }
        catch (OverflowException)
        {
            contentLength = null;
        }

        MemoryStream responseStream =
            contentLength == null ? new MemoryStream() : new MemoryStream(contentLength.Value);

        await LoggingHelper.LogAsync("INFO", $"[BufferedRequest] Got Headers Response: {request.Method} {request.RequestUri} ({elapsed.TotalMilliseconds}ms)");

        return new BufferedResponse(responseStream, request, response, startTick);
    }
}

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

/// <summary>
/// Reads the body of a response into the given stream in the background, so callers can watch
/// Progress while it downloads.
/// </summary>
internal sealed class BufferedResponse : IDisposable
{
    private const int _buffer_size = 16 * 1024;

    private readonly MemoryStream _content;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Task _read_task;
    private long _bytes_read = 0;

    public HttpResponseMessage Response { get; }

    /// <summary>
    /// From 0 to 1. With no Content-Length it stays 0 until the whole body is in. A failed read
    /// also counts as done, so pollers stop and find the error in Content.
    /// </summary>
    public float Progress
    {
        get
        {
            if (_read_task.IsCompleted)
            {
                return 1.0f;
            }

            long? contentLength = Response.Content.Headers.ContentLength;
            if (contentLength is null or 0)
            {
                return 0.0f;
            }

            // Held below 1 until the task ends, so the stream is complete once Progress reads 1.
            return float.Min(0.99f, (float)Interlocked.Read(ref _bytes_read) / contentLength.Value);
        }
    }

    /// <summary>
    /// The whole body, from its start. Only valid once Progress is 1; a failed read throws here.
    /// </summary>
    public Stream Content
    {
        get
        {
            if (!_read_task.IsCompleted)
            {
                throw new InvalidOperationException("The response body has not been read yet!");
            }

            _read_task.GetAwaiter().GetResult();
            _content.Position = 0;
            return _content;
        }
    }

    public BufferedResponse(MemoryStream content, HttpRequestMessage request, HttpResponseMessage response, long startTick)
    {
        _content = content;
        Response = response;
        // The request is disposed by the caller once this returns, so its text is kept for the log.
        string requestText = $"{request.Method} {request.RequestUri}";
        _read_task = Task.Run(() => ReadBody(requestText, startTick));
    }

    private async Task ReadBody(string requestText, long startTick)
    {
        await using Stream body = await Response.Content.ReadAsStreamAsync(_cancellation.Token);
        byte[] buffer = new byte[_buffer_size];
        int read;
        while ((read = await body.ReadAsync(buffer, _cancellation.Token)) > 0)
        {
            await _content.WriteAsync(buffer.AsMemory(0, read), _cancellation.Token);
            Interlocked.Add(ref _bytes_read, read);
        }

        TimeSpan elapsed = Stopwatch.GetElapsedTime(startTick);
        await LoggingHelper.LogAsync("INFO", $"[BufferedRequest] Got Full Response: {requestText} ({elapsed.TotalMilliseconds}ms)");
    }

    public async Task<Stream> WaitForContent()
    {
        await _read_task;
        return Content;
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        Response.Dispose();
        _content.Dispose();
        _cancellation.Dispose();
    }
}

// Stand-in for the ZalnoRix server, for local runs and tests: startup, settings and reply helpers.
using System.Text.Json;

namespace ZalnoRixServer;

public static class ServerProgram
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    /// <summary>
    /// Settings (command line or configuration): urls, seed (the seed file, default seed.json in the
    /// content root or beside the program) and downloads (default downloads/ in the content root).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var root = builder.Environment.ContentRootPath;
        var seed = builder.Configuration["seed"]
            ?? new[] { Path.Combine(root, "seed.json"), Path.Combine(AppContext.BaseDirectory, "seed.json") }.First(File.Exists);
        var downloads = Path.GetFullPath(builder.Configuration["downloads"] ?? Path.Combine(root, "downloads"));
        builder.Services.AddSingleton(ServerState.Load(seed));

        var app = builder.Build();
        app.MapLordeRenRoutes();
        app.MapVersionRoutes();
        app.MapDownloads(downloads);
        return app;
    }
}

internal static class Reply
{
    /// <summary>
    /// The error body the library reads as ErrorResponseBody.
    /// </summary>
    public static IResult Error(int status, string title, string detail)
        => Results.Json(new { status, title, detail }, statusCode: status);

    /// <summary>
    /// Null when the body is missing or not the expected JSON, so each route answers 400 itself.
    /// </summary>
    public static async Task<T?> Body<T>(HttpRequest request) where T : class
    {
        try
        {
            return await request.ReadFromJsonAsync<T>(JsonSerializerOptions.Web);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or BadHttpRequestException)
        {
            return null;
        }
    }
}

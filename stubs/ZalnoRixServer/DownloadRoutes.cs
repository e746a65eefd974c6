// Stand-in for the ZalnoRix server, for local runs and tests: the updater's download host.
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;

namespace ZalnoRixServer;

internal static class DownloadRoutes
{
    private static readonly FileExtensionContentTypeProvider _types = new();

    /// <summary>
    /// Any GET that no API route takes serves a file under root; "&lt;file&gt;.sha512" without a file
    /// of its own answers the lower-case hex SHA-512 of &lt;file&gt;, computed on each request.
    /// </summary>
    public static void MapDownloads(this WebApplication app, string root)
    {
        app.MapGet("/{**path}", (string? path) =>
        {
            var full = Path.GetFullPath(Path.Combine(root, path ?? ""));
            // Nothing outside the downloads folder is served.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar)) return NotFound(path);
            if (File.Exists(full))
                return Results.File(full, _types.TryGetContentType(full, out var type) ? type : "application/octet-stream");
            if (full.EndsWith(".sha512") && File.Exists(full[..^".sha512".Length]))
            {
                using var file = File.OpenRead(full[..^".sha512".Length]);
                return Results.Text(Convert.ToHexStringLower(SHA512.HashData(file)), "text/plain");
            }
            return NotFound(path);
        });
    }

    private static IResult NotFound(string? path) => Reply.Error(404, "File Not Found", $"'{path}' is not a download.");
}

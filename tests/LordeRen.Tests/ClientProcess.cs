using System.Diagnostics;

namespace LordeRen.Tests;

/// <summary>
/// A copy of the built client (its apphost, with the test's build output) in a folder of its own,
/// as it writes config/ and logs/ beside itself, run with piped input.
/// </summary>
public sealed class ClientProcess : IDisposable
{
    public ClientProcess()
    {
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
    }

    public string Dir { get; } = Directory.CreateTempSubdirectory("lorderen-client-").FullName;

    public string Program => Path.Combine(Dir, OperatingSystem.IsWindows() ? "LordeRen.exe" : "LordeRen");

    public void Dispose() => Directory.Delete(Dir, true);

    public void Write(string relative_path, string text)
    {
        string path = Path.Combine(Dir, relative_path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public string Read(string relative_path) => File.ReadAllText(Path.Combine(Dir, relative_path));

    /// <summary>
    /// The client ends with exit code 0 when its piped input runs out.
    /// </summary>
    public async Task<(int ExitCode, string Output)> Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo(Program, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output + await error);
    }

    /// <summary>
    /// Local mode against the given server, skipping the dependency updates and screen clearing.
    /// </summary>
    public Task<(int ExitCode, string Output)> RunLocal(string input, string url, params string[] args)
        => Run(input, [.. LocalArguments(url), .. args]);

    public static string[] LocalArguments(string url)
        => ["--local", "--disable-local-dependency-updates", "--no-clear", $"--local-url={url}"];
}

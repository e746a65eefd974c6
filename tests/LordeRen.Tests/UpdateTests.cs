using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

namespace LordeRen.Tests;

/// <summary>
/// Runs the client's update sequence end to end on Linux: a copy of the built client (the install)
/// against a stand-in server whose downloads folder holds the served update script and archives,
/// built here, whose program is a shell script standing for the new version.
/// </summary>
[Collection("server")]
public class UpdateTests(ServerFixture fixture) : IAsyncLifetime
{
    private readonly ClientProcess _install = new();
    private readonly string _downloads = Directory.CreateTempSubdirectory("lorderen-downloads-").FullName;
    private StandInServer _server = null!;

    public async Task InitializeAsync()
    {
        string script = FindRepoFile("stubs/ZalnoRixServer/downloads/agc/scripts/agc-update.sh");
        Directory.CreateDirectory(Path.Combine(_downloads, "agc", "scripts"));
        File.Copy(script, Path.Combine(_downloads, "agc", "scripts", "agc-update.sh"));
        WriteScriptArchive("stable", "new version");
        WriteScriptArchive("preview", "preview version");

        _server = await fixture.StartFresh("--downloads", _downloads);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _install.Dispose();
        Directory.Delete(_downloads, true);
    }

    /// <summary>
    /// The checkout's copy, found from this source file's own path.
    /// </summary>
    private static string FindRepoFile(string relative_path, [CallerFilePath] string source = "")
        => Path.Combine(Path.GetDirectoryName(source)!, "..", "..", relative_path);

    /// <summary>
    /// An archive whose program is a shell script, in the folder of the runtime-dependent build type:
    /// the test's build is runtime-dependent, and the default config asks for the current build type.
    /// </summary>
    private void WriteScriptArchive(string branch, string message)
    {
        string content = Directory.CreateTempSubdirectory("lorderen-build-").FullName;
        string program = Path.Combine(content, "LordeRen");
        File.WriteAllText(program, $"#!/bin/sh\necho \"{message} $*\"\n");
        File.SetUnixFileMode(program, (UnixFileMode)0b111_101_101);
        WriteArchive(branch, "runtime-dependent", content);
        Directory.Delete(content, true);
    }

    /// <summary>
    /// agc/&lt;branch&gt;/&lt;build_type&gt;/agc.tar.gz holding the content folder, with the .NET major
    /// release that the build needs.
    /// </summary>
    private void WriteArchive(string branch, string build_type, string content)
    {
        string folder = Path.Combine(_downloads, "agc", branch, build_type);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "DOTNET_MAJOR"), Environment.Version.Major.ToString());
        using (FileStream file = File.Create(Path.Combine(folder, "agc.tar.gz")))
        using (GZipStream gzip = new(file, CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(content, gzip, false);
    }

    private void SetStableVersion(string version)
    {
        lock (_server.State.Lock)
            _server.State.Apps.First(a => a.Name == "LordeRenApp").Version = version;
    }

    /// <summary>
    /// Starts the installed client in local mode with updates allowed. The input is written once
    /// the loading screen has completed or failed, after before_input has run.
    /// </summary>
    private async Task<(int ExitCode, string Output)> Run(string input, Action? before_input = null)
    {
        var start = new ProcessStartInfo(_install.Program,
            ["--local", "--allow-local-updates", $"--local-url={_server.BaseUrl}", "--no-clear"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start)!;
        StringBuilder output = new();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            while (!process.HasExited && !Current(output).Contains("[4/4] Loading Complete!")
                && !Current(output).Contains("Press any key"))
                await Task.Delay(50, timeout.Token);
            before_input?.Invoke();
            try
            {
                await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            catch (IOException) { } // Already handed over to the new version, which reads no input.
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw new TimeoutException(Current(output));
        }
        process.WaitForExit();
        return (process.ExitCode, Current(output));
    }

    private static string Current(StringBuilder output)
    {
        lock (output) return output.ToString();
    }

    [Fact]
    public async Task StartUp_InstallsTheNewerVersion_AndHandsOverToIt()
    {
        SetStableVersion("1.3.2");

        (int exit_code, string output) = await Run("");

        Assert.Equal(0, exit_code);
        Assert.Contains("[2/4] Patching update script...", output);
        Assert.Contains("[3/4] Verifying Update...", output);
        Assert.Contains("[3/4] Installing Update...", output);
        Assert.Contains($"new version --local --allow-local-updates --local-url={_server.BaseUrl} --no-clear", output);
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(_install.Program));
        Assert.True(File.GetUnixFileMode(Path.Combine(_install.Dir, "updater", "agc-update.sh")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task WrongHash_FailsFiveTimes_ThenTheFatalErrorScreen()
    {
        SetStableVersion("1.3.2");
        // A .sha512 file of its own is served as it is instead of the computed hash.
        File.WriteAllText(Path.Combine(_downloads, "agc", "stable", "runtime-dependent", "agc.tar.gz.sha512"), "0123");

        (int exit_code, string output) = await Run("\n");

        Assert.Equal(1, exit_code);
        Assert.Equal(5, output.Split("[3/4] Verifying Update...").Length - 1);
        Assert.DoesNotContain("Installing Update...", output);
        Assert.Contains(">> A fatal error occurred during startup! <<", output);
        Assert.Contains("LordeRen client update package failed to verify!", _install.Read("logs/latest.log"));
        Assert.DoesNotContain("#!/bin/sh", File.ReadAllText(_install.Program));
    }

    [Theory]
    // The server publishes 1.3.2 while the client runs; the check finds it and reloads.
    [InlineData("version --update\n", "1.3.2", "new version")]
    // Preview's latest (1.4.0-preview.1) differs from 1.3.1: option 2 is Preview, then 1 restarts now.
    [InlineData("version -b\n2\n1\n", null, "preview version")]
    public async Task VersionCommand_FindsTheNewVersion_AndReloadsIntoTheUpdate(string command, string? published, string expected)
    {
        (int exit_code, string output) = await Run(
            "alice\nalice-pass\n" + command,
            () => { if (published is not null) SetStableVersion(published); }
        );

        Assert.Equal(0, exit_code);
        Assert.Contains("[3/4] LordeRen client is up-to-date!", output);
        Assert.Contains(expected + " --local", output);
    }

    [Fact]
    public async Task RuntimeDependentInstall_AskingForItsOwnBuildType_IsNotReinstalled()
    {
        _install.Write("config/config.yml",
            "config-version: 2\ndotnet-runtime-type: runtime-dependent\naggressive-runtime-switching: always\n");

        (int exit_code, string output) = await Run("");

        Assert.Equal(0, exit_code);
        Assert.Contains("[3/4] LordeRen client is up-to-date!", output);
        Assert.DoesNotContain("new version", output);
    }

    [Fact]
    public async Task RuntimeDependentInstall_AskingOnceForEmbedded_IsReinstalledExactlyOnce()
    {
        // The served build is this same runtime-dependent client, so the new program runs the
        // update check again.
        WriteArchive("stable", "embedded-runtime", _install.Dir);
        _install.Write("config/config.yml",
            "config-version: 2\ndotnet-runtime-type: embedded-runtime\naggressive-runtime-switching: once\n");

        (int exit_code, string output) = await Run("");

        Assert.Equal(0, exit_code);
        Assert.Equal(1, output.Split("[3/4] Installing Update...").Length - 1);
        Assert.Contains("[3/4] LordeRen client is up-to-date!", output);
        Assert.Contains("aggressive-runtime-switching: never", _install.Read("config/config.yml"));
    }
}

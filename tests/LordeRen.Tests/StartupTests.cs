using System.Diagnostics;
using Xunit;

namespace LordeRen.Tests;

/// <summary>
/// Runs the built client (its apphost, copied with the test's build output to a folder of its own,
/// as it writes config/ and logs/ beside itself) with piped input.
/// </summary>
[Collection("server")]
public class StartupTests(ServerFixture fixture) : IDisposable
{
    private readonly string _dir = CopyClient();

    private string ConfigFile => Path.Combine(_dir, "config", "config.yml");

    public void Dispose() => Directory.Delete(_dir, true);

    private static string CopyClient()
    {
        string dir = Directory.CreateTempSubdirectory("lorderen-client-").FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        return dir;
    }

    private void Write(string relative_path, string text)
    {
        string path = Path.Combine(_dir, relative_path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private string Read(string relative_path) => File.ReadAllText(Path.Combine(_dir, relative_path));

    /// <summary>
    /// The client ends with exit code 0 when its piped input runs out.
    /// </summary>
    private async Task<(int ExitCode, string Output)> Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(_dir, OperatingSystem.IsWindows() ? "LordeRen.exe" : "LordeRen"), args)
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

    private Task<(int ExitCode, string Output)> RunLocal(string input, string url, params string[] args)
        => Run(input, ["--local", "--disable-local-dependency-updates", "--no-clear", $"--local-url={url}", .. args]);

    [Theory]
    [InlineData("--help", "--local-url=<String>")]
    [InlineData("--version", "LordeRen v1.3.1\nUsing .NET Runtime")]
    public async Task HelpAndVersion_PrintAndExit(string flag, string expected)
    {
        (int exit_code, string output) = await Run("", flag);

        Assert.Equal(0, exit_code);
        Assert.Contains(expected, output.ReplaceLineEndings("\n"));
        Assert.False(File.Exists(ConfigFile));
    }

    [Theory]
    // Fresh: the built-in default.
    [InlineData(null, null, "stable", null)]
    // Version 1: upgraded, its settings kept and the old file backed up.
    [InlineData("config-version: 1\nupdate-branch: preview\nremoved-setting: 1\n", null, "preview", "config.yml.v1")]
    // Too new without a backup: reset, the too-new file kept under its version.
    [InlineData("config-version: 3\nupdate-branch: preview\n", null, "stable", "config.yml.v3")]
    // Too new with a version 1 backup: the backup restored, then upgraded.
    [InlineData("config-version: 3\n", "config-version: 1\nupdate-branch: preview\n", "preview", "config.yml.v1")]
    // Not YAML, and YAML with a value out of range: reset to the default.
    [InlineData("config-version: [2\n", null, "stable", null)]
    [InlineData("config-version: 2\nupdate-branch: 7\n", null, "stable", "config.yml.corrupt")]
    public async Task StartUp_LoadsTheConfig(string? config, string? backup_v1, string branch, string? backup)
    {
        if (config is not null)
            Write("config/config.yml", config);
        if (backup_v1 is not null)
            Write("config/Backups/config.yml.v1", backup_v1);

        // The input ends at the username prompt.
        (int exit_code, string output) = await RunLocal("", fixture.BaseUrl);

        Assert.Equal(0, exit_code);
        Assert.Contains("[4/4] Loading Complete!", output);
        Assert.Contains("Username: ", output);
        string written = Read("config/config.yml");
        Assert.Contains("config-version: 2", written);
        Assert.Contains($"update-branch: {branch}", written);
        Assert.DoesNotContain("removed-setting", written);
        if (backup is not null)
            Assert.True(File.Exists(Path.Combine(_dir, "config", "Backups", backup)));
        Assert.Contains("\"CurrentVersion\": \"1.3.1\"", Read("config/app_state.json"));
        Assert.Contains("Successfully loaded `config.yml`!", Read("logs/latest.log"));
    }

    [Fact]
    public async Task Login_ByPasswordThenPIN_AfterAnUpdate_AndShellMessages()
    {
        await using StandInServer server = await fixture.StartFresh();
        // Last run as 1.2.0, before embedded runtime builds, so the migration choice is asked.
        Write("config/app_state.json", """{ "LastLoginVersion": "1.2.0", "CurrentVersion": "1.2.0" }""");

        (int exit_code, string output) = await RunLocal(
            "alice\nwrong-pass\nalice\nalice-pass\n9\n4\nfoo\nversion -u -b\nexit\n",
            server.BaseUrl,
            "--allow-local-updates"
        );

        Assert.Equal(0, exit_code);
        Assert.Contains("Incorrect username or password!", output);
        Assert.Contains("6) Remind me later", output);
        Assert.Contains("Not an option, try again.", output);
        Assert.Contains("Successfully updated to v1.3.1!", output);
        Assert.Contains("Unknown Command 'foo', type 'help' for a list of commands.", output);
        Assert.Contains("The '--update' flag cannot be used with other flags/arguments!", output);
        // Option 4 keeps the current build and opts in to the migration.
        Assert.Contains("aggressive-runtime-switching: never", Read("config/config.yml"));
        string state = Read("config/app_state.json");
        Assert.Contains("\"PreviousVersion\": \"1.2.0\"", state);
        Assert.Contains("\"EmbeddedRuntimeMigrationChoiceRequired\": false", state);
        Assert.Contains("Detected client upgrade: [1.2.0->1.3.1]", Read("logs/latest.log"));

        // This device has now logged in to alice by password, so her PIN is asked for.
        (exit_code, output) = await RunLocal("alice\n1234\nexit\n", server.BaseUrl);

        Assert.Equal(0, exit_code);
        Assert.Contains("PIN (leave empty to use your password): ****", output);
        Assert.Contains("[alice]$ exit", output);
        Assert.DoesNotContain("Successfully updated", output);
        Assert.True(File.Exists(Path.Combine(_dir, "logs", "previous.log")));
    }
}

using Xunit;

namespace LordeRen.Tests;

/// <summary>
/// Runs the built client (its apphost, copied with the test's build output to a folder of its own,
/// as it writes config/ and logs/ beside itself) with piped input.
/// </summary>
[Collection("server")]
public class StartupTests(ServerFixture fixture) : IDisposable
{
    private readonly ClientProcess _client = new();

    private string ConfigFile => Path.Combine(_client.Dir, "config", "config.yml");

    public void Dispose() => _client.Dispose();

    [Theory]
    [InlineData("--help", "--local-url=<String>")]
    [InlineData("--version", "LordeRen v1.3.1\nUsing .NET Runtime")]
    public async Task HelpAndVersion_PrintAndExit(string flag, string expected)
    {
        (int exit_code, string output) = await _client.Run("", flag);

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
            _client.Write("config/config.yml", config);
        if (backup_v1 is not null)
            _client.Write("config/Backups/config.yml.v1", backup_v1);

        // The input ends at the username prompt.
        (int exit_code, string output) = await _client.RunLocal("", fixture.BaseUrl);

        Assert.Equal(0, exit_code);
        Assert.Contains("[4/4] Loading Complete!", output);
        Assert.Contains("Username: ", output);
        string written = _client.Read("config/config.yml");
        Assert.Contains("config-version: 2", written);
        Assert.Contains($"update-branch: {branch}", written);
        Assert.DoesNotContain("removed-setting", written);
        if (backup is not null)
            Assert.True(File.Exists(Path.Combine(_client.Dir, "config", "Backups", backup)));
        Assert.Contains("\"CurrentVersion\": \"1.3.1\"", _client.Read("config/app_state.json"));
        Assert.Contains("Successfully loaded `config.yml`!", _client.Read("logs/latest.log"));
    }

    [Fact]
    public async Task Login_ByPasswordThenPIN_AfterAnUpdate_AndShellMessages()
    {
        await using StandInServer server = await fixture.StartFresh();
        // Last run as 1.2.0, before embedded runtime builds, so the migration choice is asked.
        _client.Write("config/app_state.json", """{ "LastLoginVersion": "1.2.0", "CurrentVersion": "1.2.0" }""");

        (int exit_code, string output) = await _client.RunLocal(
            "alice\nwrong-pass\nalice\nalice-pass\n9\n4\nfoo\nversion -u -b\nexit\n",
            server.BaseUrl,
            "--allow-local-updates"
        );

        Assert.Equal(0, exit_code);
        Assert.Contains("Incorrect username or password!", output);
        Assert.Contains("6) Remind me later", output);
        // The title is bold: no empty parameter, read as a reset, follows the 1.
        Assert.Contains("\e[1mEmbedded .NET Runtime Migration", output);
        Assert.Contains("Not an option, try again.", output);
        Assert.Contains("Successfully updated to v1.3.1!", output);
        Assert.Contains("Unknown Command 'foo', type 'help' for a list of commands.", output);
        Assert.Contains("The '--update' flag cannot be used with other flags/arguments!", output);
        // Option 4 keeps the current build and opts in to the migration.
        Assert.Contains("aggressive-runtime-switching: never", _client.Read("config/config.yml"));
        string state = _client.Read("config/app_state.json");
        Assert.Contains("\"PreviousVersion\": \"1.2.0\"", state);
        Assert.Contains("\"EmbeddedRuntimeMigrationChoiceRequired\": false", state);
        Assert.Contains("Detected client upgrade: [1.2.0->1.3.1]", _client.Read("logs/latest.log"));

        // This device has now logged in to alice by password, so her PIN is asked for.
        (exit_code, output) = await _client.RunLocal("alice\n1234\nexit\n", server.BaseUrl);

        Assert.Equal(0, exit_code);
        Assert.Contains("PIN (leave empty to use your password): ****", output);
        Assert.Contains("[alice]$ exit", output);
        Assert.DoesNotContain("Successfully updated", output);
        Assert.True(File.Exists(Path.Combine(_client.Dir, "logs", "previous.log")));
    }
}

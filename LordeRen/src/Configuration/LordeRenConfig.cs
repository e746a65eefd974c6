using System;
using LorroRo.Logging;

namespace LordeRen.Configuration;

/// <summary>
/// The settings of `config.yml`, read and written by `ConfigHelper` under hyphenated names (e.g.
/// `UpdateBranch` is `update-branch`). Properties are declared in the order of the default file.
/// </summary>
/// <remarks>
/// `ConfigHelper` serializes non-public properties too, so anything derived from the command line
/// is a method rather than a property.
/// </remarks>
public sealed record LordeRenConfig
{
    public required int ConfigVersion { get; init; }
    public required LogSymlinks MakeLogSymlinks { get; init; }
    public required LordeRenReleaseBranch UpdateBranch { get; init; }
    public required DotnetRuntimePreference DotnetRuntimeType { get; init; }
    public required AggressiveRuntimeSwitchingPreference AggressiveRuntimeSwitching { get; init; }
    public required bool EmbeddedRuntimeMigrationOptIn { get; init; }
    public required bool AllowLocalUpdates { get; init; }

    public bool UseLocalMode() => Entrypoint.CLIOptions.Local;

    public string SelectedLocalUrl() => Entrypoint.CLIOptions.LocalUrl;

    public bool IsAutoScreenClearingAllowed() => !Entrypoint.CLIOptions.DisableScreenClearing;

    // Either the config or --allow-local-updates may enable updates in local mode.
    public bool LocalUpdatesAllowed() => AllowLocalUpdates || Entrypoint.CLIOptions.AllowLocalUpdates;

    public bool LocalDependencyUpdatesDisabled() => Entrypoint.CLIOptions.DisableLocalDependencyUpdates;

    public void LogConfiguration()
    {
        Logger logger = Entrypoint.Logger;
        logger.Log("INFO", "LordeRen Config:");
        logger.Log("INFO", $"{nameof(ConfigVersion)}: {ConfigVersion}");
        logger.Log("INFO", $"{nameof(MakeLogSymlinks)}: {MakeLogSymlinks}");
        logger.Log("INFO", $"{nameof(UpdateBranch)}: {UpdateBranch}");
        logger.Log("INFO", $"{nameof(DotnetRuntimeType)}: {DotnetRuntimeType}");
        logger.Log("INFO", $"{nameof(AggressiveRuntimeSwitching)}: {AggressiveRuntimeSwitching}");
        logger.Log("INFO", $"{nameof(EmbeddedRuntimeMigrationOptIn)}: {EmbeddedRuntimeMigrationOptIn}");
        logger.Log("INFO", $"{nameof(AllowLocalUpdates)}: {AllowLocalUpdates}");
    }
}

/// <summary>
/// AUTO makes the links everywhere but on Windows, where they need developer mode.
/// </summary>
[BoundsCheckedYAMLEnum]
public enum LogSymlinks
{
    AUTO = 0,
    ENABLED = 1,
    DISABLED = 2
}

[BoundsCheckedYAMLEnum]
public enum LordeRenReleaseBranch
{
    STABLE = 0,
    PREVIEW = 1
}

/// <summary>
/// CURRENT_BUILD is the automatic choice, left until the user picks a build type.
/// </summary>
[BoundsCheckedYAMLEnum]
public enum DotnetRuntimePreference
{
    CURRENT_BUILD = 0,
    EMBEDDED_RUNTIME = 1,
    RUNTIME_DEPENDENT = 2
}

/// <summary>
/// Whether the client is reinstalled at the same version to move onto the preferred build type.
/// PROMPT means no choice has been made yet.
/// </summary>
[BoundsCheckedYAMLEnum]
public enum AggressiveRuntimeSwitchingPreference
{
    PROMPT = 0,
    ALWAYS = 1,
    ONCE = 2,
    NEVER = 3
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using YamlDotNet.RepresentationModel;

namespace LordeRen.Configuration;

/// <summary>
/// Handles progressively updating a `config.yml` file (originating from an older plugin version) to the latest version
/// </summary>
internal static class ConfigUpdater
{
    /// <summary>
    /// Raise LatestVersion together with adding a conversion keyed by the previous version.
    /// OldestVersion is the lowest version ConvertToNextVersion accepts.
    /// </summary>
    public const int LatestVersion = 2;
    public const int OldestVersion = 1;
    private const string VersionNode = "config-version";

    public static int GetConfigVersion(YamlMappingNode yml)
    {
        try
        {
            // A missing or non-numeric 'config-version' is rewrapped as InvalidOperationException,
            // the type InitializeConfig catches during updates.
            return Int32.Parse(yml.Children[VersionNode].ToString());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not find or parse 'config-version' node!", ex);
        }
    }

    /// <summary>
    /// Maps `Result.PreviousVersion` to the conversion function that takes in the `YamlMappingNode` root of the config file
    /// </summary>
    /// <remarks>
    /// - Make sure the conversion function creates a node for `config-version` if it does not exist!
    /// - `_conversions` takes in `YamlMappingNode` instead of `YamlDocument` as converting to-and-from
    /// a `YamlDocument` is unnecessary.
    /// </remarks>
    /// <example>
    ///     `{ 1, (root) => root["config-version"] = "2" }`
    /// </example>
    private static readonly ImmutableDictionary<int, Action<YamlMappingNode>> _conversions =
        new Dictionary<int, Action<YamlMappingNode>>()
        {
        }
        .ToImmutableDictionary();

    /// <summary>
    /// Takes in the root `YamlMappingNode` of a config file and upgrades it to the next version
    /// </summary>
    /// <returns>
    /// An `ConfigUpdater.Result` containing the resulting version (after the update) and whether
    /// this marks the end of the current update batch.
    /// </returns>
    /// <exception cref="InvalidOperationException"/>
    public static Result ConvertToNextVersion(YamlMappingNode yml)
    {
        int currentVersion = GetConfigVersion(yml);
        // These checks sit outside the try but already throw InvalidOperationException, so callers
        // see one exception type.
        if (currentVersion is < OldestVersion or > LatestVersion)
        {
            throw new InvalidOperationException($"Attempted to convert from unknown config version: {currentVersion}");
        }

        if (currentVersion is LatestVersion)
        {
            throw new InvalidOperationException("Attempted to convert config file that is already up-tp-date!");
        }

        int nextVersion = currentVersion + 1;

        try
        {
            // If there is no conversion method, just update the version number
            if (_conversions.TryGetValue(currentVersion, out Action<YamlMappingNode>? convert))
            {
                convert(yml);

                // A conversion must leave the version at exactly currentVersion + 1. Anything else
                // is rejected.
                if (GetConfigVersion(yml) != nextVersion)
                {
                    throw new Exception("Conversion function did not update 'config-version'!");
                }
            }
            else
            {
                // With no conversion registered for this version, the step only bumps the number,
                // e.g. 1 becomes "2".
                yml.Children[VersionNode] = nextVersion.ToString();
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to convert config file from v{currentVersion} to v{nextVersion}!", ex);
        }

        // IsLatestVersion is what ends InitializeConfig's update loop.
        return new Result()
        {
            PreviousVersion = currentVersion,
            ResultingVersion = nextVersion,
            IsLatestVersion = nextVersion is LatestVersion
        };
    }

    public readonly record struct Result
    {
        public required int PreviousVersion { get; init; }
        public required int ResultingVersion { get; init; }
        public required bool IsLatestVersion { get; init; }
    }
}

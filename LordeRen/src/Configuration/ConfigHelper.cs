using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorroRo.Logging;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace LordeRen.Configuration;

/// <summary>
/// Adds configuration functionality to the `LordeRenConfig` `record class`
/// </summary>
internal static class ConfigHelper
{
    /// <summary>
    /// A stream buffer, mainly used for copying files
    /// </summary>
    private const int _buffer_size = 16 * 1024;

    private const string _config_directory = "./config";
    private const string _config_file_name = "config.yml";
    private const string _config_file = $"{_config_directory}/{_config_file_name}";
    private const string _config_backup_directory = $"{_config_directory}/Backups";
    private const string _embedded_config_name = "LordeRen.Resources.default_configs.config.yml";

    /// <summary>
    /// Returns the logger that was created during startup
    /// </summary>
    private static Logger _logger => Entrypoint.Logger;

    /// <summary>
    /// A `FileStream` for the default config (embedded into the .exe as a resource)
    /// </summary>
    /// <remarks>
    /// Make sure to use this as soon as possible, and then immediately `.Dispose()` or `using` the returned stream!
    /// </remarks>
    private static Stream _default_config_stream => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(_embedded_config_name) ?? throw new Exception("Failed to load embedded resource: " + _embedded_config_name);

    /// <summary>
    /// Extracts a fresh config from the embedded resources into `./config/config.yml`
    /// </summary>
    private static async Task ExtractFreshConfig()
    {
        await _logger.LogAsync("INFO", "Extracting fresh config file to: " + _config_file);
        // CreateDirectory does nothing when the directory already exists, so this runs the same on
        // first start and after a reset.
        Directory.CreateDirectory(_config_directory);
        await using Stream defaultConfig = _default_config_stream;
        // FileMode.Create truncates an existing file, so a corrupt or too-new config is
        // overwritten in place.
        await using FileStream configFile = File.Open(_config_file, FileMode.Create);
        await defaultConfig.CopyToAsync(configFile, _buffer_size);
        await configFile.FlushAsync();
        await _logger.LogAsync("INFO", "Successfully created config file: " + _config_file);
    }

    /// <summary>
    /// Represents a very barebones version of the `config.yml`
    /// </summary>
    private static readonly IDeserializer _deserializer = new DeserializerBuilder()
        .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.HyphenatedNamingConvention.Instance)
        .WithEnumNamingConvention(LowercaseHyphenConvention.Instance)
        .WithTypeConverter(StrictYamlEnumConverter.Instance)
        .IncludeNonPublicProperties()
        .WithDuplicateKeyChecking()
        // Safeguard against configs that didn't properly clean up any removed fields
        .WithEnforceRequiredMembers()
        .WithEnforceNullability()
        .Build();

    /// <summary>
    /// Represents a very barebones version of the `config.yml` (used when serializing an `LordeRenConfig`)
    /// </summary>
    private static readonly ISerializer _serializer = new SerializerBuilder()
        .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.HyphenatedNamingConvention.Instance)
        .WithEnumNamingConvention(ScreamingSnakeCaseConvention.Instance)
        .WithTypeConverter(StrictYamlEnumConverter.Instance)
        .WithDefaultScalarStyle(YamlDotNet.Core.ScalarStyle.DoubleQuoted)
        .IncludeNonPublicProperties()
        .Build();

    private static async Task<string> SerializeConfig(object inputConfig)
    {
        // The default file is the layout template. Its text, comments included, is kept, and only
        // the spans of known top-level entries are swapped out.
        using var sr = new StreamReader(_default_config_stream);
        string defaultConfig = await sr.ReadToEndAsync();
        sr.Dispose();

        // Move the config string to use LF line endings so it can be edited with indexed by the YAML deserialiser
        defaultConfig = defaultConfig.ReplaceLineEndings("\n");

        // Serialize the provided config with an indentation of 4 spaces
        string minimalSerializedConfig = _serializer.SerializeIndented(inputConfig, 4);
        // The serialized text is normalized too, because node indices parsed from it below are
        // used to slice this same string.
        minimalSerializedConfig = minimalSerializedConfig.ReplaceLineEndings("\n");

        // Start indices of these nodes are character offsets into the exact strings they were
        // parsed from.
        YamlMappingNode serializedNodeMappings = _deserializer.Deserialize<YamlMappingNode>(minimalSerializedConfig);
        YamlMappingNode defaultConfigNodeMappings = _deserializer.Deserialize<YamlMappingNode>(defaultConfig);

        // Tracks how far the edited buffer has drifted from the original default text. Each splice
        // shifts later positions by (new length - old length). For example, replacing a
        // 20-character entry at 10 with a 25-character one moves an entry originally at 40 to 45.
        // This holds only while entries are met in the same order as in the default file.
        int indexOffsetFromDefault = 0;
        var config = new StringBuilder(defaultConfig);

        foreach ((YamlNode key, YamlNode value) in serializedNodeMappings)
        {
            // Top-level keys are matched by their text, and only the first match in the default
            // file is used.
            KeyValuePair<YamlNode, YamlNode> defaultKeyValue = defaultConfigNodeMappings.Children.FirstOrDefault(x => key.ToString() == x.Key.ToString());

            // Skip unknown nodes entirely
            if (defaultKeyValue.Key is null || defaultKeyValue.Value is null)
            {
                // Record types carry a non-public EqualityContract property, which
                // IncludeNonPublicProperties makes the serializer emit. It is dropped without a
                // warning.
                if (key.ToString() == "equality-contract")
                {
                    continue;
                }
                
                await _logger.LogAsync("WARN", $"Discarding unknown node `{key}` in `config.yml`. (If the config has just been updated, this is likely OK.)");
                continue;
            }

            var (defaultKeyNode, defaultValueNode) = (defaultKeyValue.Key, defaultKeyValue.Value);

            // Calculate the difference in character index due to changed indentation
            int valueStartIndex = (int)key.Start.Index;
            // GetLength returns the end of the last nested child, so a nested mapping's span
            // covers all of its children.
            int valueEndIndex = value.GetLength().End;
            int originalValueStartIndex = (int)defaultKeyNode.Start.Index;
            int originalValueEndIndex = defaultValueNode.GetLength().End;
            int originalValueStartIndexWithOffset = originalValueStartIndex + indexOffsetFromDefault;
            // The span starts at the key, not the value, so the whole entry is replaced while
            // comments above it in the default file stay in place.
            int serializedValueLength = valueEndIndex - valueStartIndex;
            int originalValueLength = originalValueEndIndex - originalValueStartIndex;
            // Clamped so the removal never runs past the end of the buffer.
            config.Remove(originalValueStartIndexWithOffset, Int32.Min(originalValueLength, config.Length - originalValueStartIndexWithOffset));
            config.Insert(originalValueStartIndexWithOffset, minimalSerializedConfig.AsSpan(valueStartIndex, serializedValueLength));
            indexOffsetFromDefault += -(originalValueLength - serializedValueLength);
        }

        return config.ToString();
    }

    /// <summary>
    /// Backs up the current `config.yml` into the `./config/Backups` directory with a provided suffix 
    /// </summary>
    /// <param name="suffix">The suffix to add after `.yml`</param>
    private static async Task BackupConfig(string suffix)
    {
        // A backup with the same suffix is overwritten.
        Directory.CreateDirectory(_config_backup_directory);
        string backupPath = $"{_config_backup_directory}/{_config_file_name}.{suffix}";
        await _logger.LogAsync("INFO", "Backing up config file '" + _config_file + "' to: " + backupPath);
        // The source is opened before the backup is created, so a missing config throws without
        // leaving an empty backup file.
        await using FileStream configFile = File.Open(_config_file, FileMode.Open);
        await using FileStream backupFile = File.Open(backupPath, FileMode.Create);
        await configFile.CopyToAsync(backupFile, _buffer_size);
        await backupFile.FlushAsync();
        await _logger.LogAsync("INFO", "Successfully created config backup at: " + backupPath);
    }
    /// <summary>
    /// Restores the config backup with the provided suffix as the current `config.yml`
    /// </summary>
    /// <param name="suffix">The suffix after `.yml` of the backup to restore</param>
    private static async Task RestoreConfigBackup(string suffix)
    {
        string backupPath = $"{_config_backup_directory}/{_config_file_name}.{suffix}";
        await _logger.LogAsync("INFO", "Attempting to restore from config backup: " + backupPath);
        // The backup is opened first, so a missing one throws FileNotFoundException (or
        // DirectoryNotFoundException when there is no Backups folder) before FileMode.Create
        // truncates the current config. The downgrade loop relies on those exceptions to try the
        // next version.
        await using FileStream backupFile = File.Open(backupPath, FileMode.Open);
        await using FileStream configFile = File.Open(_config_file, FileMode.Create);
        await backupFile.CopyToAsync(configFile, _buffer_size);
        await configFile.FlushAsync();
        await _logger.LogAsync("INFO", "Reverted to config backup: " + backupPath);
    }

    /// <summary>
    /// Loads the YAML document at `./config/config.yml` into memory as an independent YAMLNode tree structure
    /// </summary>
    private static async Task<YamlMappingNode> LoadYAMLConfig()
    {
        await _logger.LogAsync("INFO", "Reading config file: " + _config_file);
        // A missing file throws FileNotFoundException, which InitializeConfig does not catch. Only
        // parse failures become InvalidDataException and trigger a reset.
        if (!File.Exists(_config_file))
        {
            throw new FileNotFoundException("Config file does not exist!");
        }
        try
        {
            string configText = await File.ReadAllTextAsync(_config_file);
            return _deserializer.Deserialize<YamlMappingNode>(configText);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("Failed to deserialize config file! (Is it valid YAML?)", ex);
        }
    }

    /// <summary>
    /// Loads in the YAML config file, ensuring it exists and is up-to-date outside of the function
    /// </summary>
    /// <returns>The `LordeRenConfig` instance that was just loaded</returns>
    public static async Task<LordeRenConfig> InitializeConfig()
    {
        YamlMappingNode configYAML;

        await _logger.LogAsync("INFO", "Initializing `config.yml`...");

        if (!File.Exists(_config_file))
        {
            await _logger.LogAsync("INFO", "`config.yml` does not exist, creating it...");
            await ExtractFreshConfig();
        }

        try
        {
            configYAML = await LoadYAMLConfig();
        }
        catch (InvalidDataException ex)
        {
            await _logger.LogAsync("ERROR", $"Failed to load `config.yml`! (Is the file valid YAML?) {ex}");
            await _logger.LogAsync("ERROR", "`config.yml` corrupt, reverting to default config...");
            // This second load is not guarded, so a failure here propagates out of
            // InitializeConfig.
            await ExtractFreshConfig();
            configYAML = await LoadYAMLConfig();
        }

        int initialVersion = ConfigUpdater.GetConfigVersion(configYAML);
        if (initialVersion > ConfigUpdater.LatestVersion)
        {
            bool foundBackup = false;

            await _logger.LogAsync(
                "WARN", 
                $"Config downgrade required! [{initialVersion}->{ConfigUpdater.LatestVersion}]"
            );

            // Restore the most recent available config backup, starting from the greatest version
            for (int backupVersion = ConfigUpdater.LatestVersion; Int32.IsPositive(backupVersion); backupVersion--)
            {
                // Int32.IsPositive is true for zero, so v0 is the last suffix tried.
                try
                {
                    await RestoreConfigBackup($"v{backupVersion}");
                    foundBackup = true;
                    break;
                }
                catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { }
            }

            // Create a new config if no usable backup was found
            if (!foundBackup)
            {
                await _logger.LogAsync("WARN", "Could not find any usable config backups, reverting to default...");
                // The too-new file is kept under its own version. Since that version exceeds
                // LatestVersion, the restore loop never picks it up.
                await BackupConfig($"v{initialVersion}");
                await ExtractFreshConfig();
            }

            // A restored backup may be older than LatestVersion, and is then upgraded by the step
            // below.
            configYAML = await LoadYAMLConfig();
        }

        int currentVersion = ConfigUpdater.GetConfigVersion(configYAML);
        if (currentVersion < ConfigUpdater.LatestVersion)
        {
            await _logger.LogAsync(
                "INFO", 
                $"Config update required. (Current Version: {currentVersion}, "
                + $"Required Version: {ConfigUpdater.LatestVersion})"
            );
            // The backup is taken before any conversion. Conversions change only the in-memory
            // tree, and the file is rewritten only at the end.
            await BackupConfig($"v{currentVersion}");

            try
            {
                int startingVersion = currentVersion;
                ConfigUpdater.Result results;

                // Runs at least once. This is valid because the version is known to be below
                // LatestVersion here, and ConvertToNextVersion throws when called on the latest
                // version.
                do
                {
                    results = ConfigUpdater.ConvertToNextVersion(configYAML);
                    await _logger.LogAsync(
                        "INFO", 
                        $"Updated `config.yml`: [{results.PreviousVersion}->{results.ResultingVersion}]"
                    );
                }
                while (results.IsLatestVersion is false);

                currentVersion = ConfigUpdater.GetConfigVersion(configYAML);
                await _logger.LogAsync("INFO", $"Successfully updated `config.yml`! [{startingVersion}->{currentVersion}]");
            }
            catch (InvalidOperationException ex)
            {
                // ConvertToNextVersion and GetConfigVersion report every failure as
                // InvalidOperationException.
                await _logger.LogAsync("ERROR", $"Failed to update `config.yml`! (Is the file valid YAML?) {ex}");
                await _logger.LogAsync("ERROR", "`config.yml` corrupt, reverting to default config...");
                await BackupConfig("corrupt");
                await ExtractFreshConfig();
                configYAML = await LoadYAMLConfig();
            }
        }

        string updatedConfig;
        LordeRenConfig config;
        try
        {
            // The loaded tree is poured into the default file's layout and read back with
            // required-member and nullability checks. Missing or null fields therefore land in the
            // catch below.
            updatedConfig = await SerializeConfig(configYAML);
            config = _deserializer.Deserialize<LordeRenConfig>(updatedConfig);
        }
        catch (Exception ex)
        {
            await _logger.LogAsync("ERROR", $"Failed to load `config.yml`! (Is the file valid YAML?) {ex}");
            await _logger.LogAsync("ERROR", "`config.yml` corrupt, reverting to default config...");
            await BackupConfig("corrupt");
            await ExtractFreshConfig();
            configYAML = await LoadYAMLConfig();

            updatedConfig = await SerializeConfig(configYAML);
            config = _deserializer.Deserialize<LordeRenConfig>(updatedConfig);
        }

        await _logger.LogAsync("INFO", "Saving updated `config.yml` to: " + _config_file);
        // The file is always rewritten in the default layout, even when nothing changed.
        await File.WriteAllTextAsync(_config_file, updatedConfig, Encoding.UTF8);
        await _logger.LogAsync("INFO", "Saved `config.yml`.");

        await _logger.LogAsync("INFO", "Successfully loaded `config.yml`!");

        return config;
    }

    #region Config Hot Reload

    /// <summary>
    /// A semaphore responsible for ensuring that only one thread can make config modifications at once
    /// </summary>
    private static readonly SemaphoreSlim _config_update_semaphore = new(1, 1);

    /// <summary>
    /// Allows for a config entry to be update in-game in the event that a server operator desires any kind of
    /// config hot-reload functionality. Modifies, serializes, and saves the new config to disk.
    /// </summary>
    /// <param name="newConfig">
    /// A function that takes in the current `LordeRenConfig` and returns an updated `LordeRenConfig`. This is done
    /// to mitigate the possibility of a race condition between releasing the config read-lock and then re-acquiring
    /// the write-lock (although this function should only ever be run from the `ConfigCommand.cs`).
    /// </param> 
    public static async Task ModifyAndSaveConfig(Func<LordeRenConfig, LordeRenConfig> newConfig)
    {
        // Make sure there's only one config update at a time
        await _config_update_semaphore.WaitAsync();

        try
        {
            // The callback runs inside the semaphore, so it always sees the config left by the
            // previous modification.
            LordeRenConfig currentConfig = Entrypoint.Config ?? throw new InvalidOperationException("The config has not been initialized yet!");
            LordeRenConfig updatedConfig = newConfig(currentConfig);

            await _logger.LogAsync("INFO", "Attempting to modify `config.yml`... (New configuration will be shown below.)");
            updatedConfig.LogConfiguration();

            string configYAML;
            try
            {
                configYAML = await SerializeConfig(updatedConfig);
            }
            catch (Exception ex)
            {
                await _logger.LogAsync("ERROR", $"Failed to serialize updated `config.yml`: {ex}");
                throw new ArgumentException("Failed to serialize config! (Was the config valid?)", nameof(newConfig), ex);
            }

            await _logger.LogAsync("INFO", "Saving updated `config.yml` to: " + _config_file);
            // Entrypoint.Config is swapped only after this write succeeds. If serialization or the
            // write throws, the running config stays unchanged.
            await File.WriteAllTextAsync(_config_file, configYAML, Encoding.UTF8);

            // Swap the config over to the updated config
            Entrypoint.Config = updatedConfig;

            await _logger.LogAsync("INFO", "Saved `config.yml`.");
        }
        finally
        {
            // Released in finally so a failing callback or write does not block later
            // modifications.
            _config_update_semaphore.Release();
        }
    }

    #endregion
}

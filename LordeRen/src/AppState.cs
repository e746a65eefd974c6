using LordeRen.Utilities;
using LorroRo.Versioning;
using Newtonsoft.Json;

namespace LordeRen
{
    /// <summary>
    /// What the client remembers between runs, kept as JSON beside the config.
    /// </summary>
    public sealed class AppState
    {
        private const string _state_directory = "./config";
        private const string _state_file = $"{_state_directory}/app_state.json";

        /// <summary>
        /// Stands in for a version that ran before 1.3.0: those kept no state, so it is unknown.
        /// </summary>
        private static readonly PreviewVersion _pre_app_state_version = PreviewVersion.Parse("0.0.0");

        private static readonly JsonSerializerSettings _json_settings = new()
        {
            Converters = [new VersionJSONConverter<PreviewVersion>()]
        };

        /// <summary>
        /// The version that last got as far as a login; the shell announces an update against it.
        /// </summary>
        public PreviewVersion? LastLoginVersion { get; set; } = null;

        /// <summary>
        /// The version that ran before the last version change, null when unknown.
        /// </summary>
        public PreviewVersion? PreviousVersion { get; set; } = null;

        /// <summary>
        /// The version that last started.
        /// </summary>
        public PreviewVersion? CurrentVersion { get; set; } = null;

        public bool EmbeddedRuntimeMigrationChoiceRequired { get; set; } = false;

        /// <summary>
        /// Records a change of the running version and runs the update hook for it. A fresh install
        /// only records the version it starts at.
        /// </summary>
        public static async Task Initialize()
        {
            AppState state = await Load();
            PreviewVersion running_version = Entrypoint.LordeRenVersion;

            // Updaters before 1.3.0 kept no state and mark the first run with
            // --first-run-since-update instead.
            bool updated_from_stateless = state.CurrentVersion is null && Entrypoint.CLIOptions.FirstRunSinceUpdate;

            if (state.CurrentVersion is null && !updated_from_stateless)
            {
                state.CurrentVersion = running_version;
                state.LastLoginVersion = running_version;
                await Save(state);
                return;
            }

            if (state.CurrentVersion == running_version)
                return;

            PreviewVersion previous_version = state.CurrentVersion ?? _pre_app_state_version;
            state.PreviousVersion = state.CurrentVersion;
            state.CurrentVersion = running_version;
            state.LastLoginVersion ??= _pre_app_state_version;

            // Embedded runtime builds came with 1.3.0, so users of older versions get to choose.
            if (previous_version.SimpleVersion < new SimpleVersion(1, 3, 0))
                state.EmbeddedRuntimeMigrationChoiceRequired = true;

            await Save(state);
            await Entrypoint.UpdateHook(previous_version);
        }

        /// <summary>
        /// Returns a fresh state when none has been saved yet.
        /// </summary>
        public static async Task<AppState> Load()
        {
            if (!File.Exists(_state_file))
                return new AppState();

            string json = await File.ReadAllTextAsync(_state_file);
            return JsonConvert.DeserializeObject<AppState>(json, _json_settings) ?? new AppState();
        }

        public static async Task Save(AppState state)
        {
            // Initialize runs before the config is made, so the folder may not exist yet.
            Directory.CreateDirectory(_state_directory);
            await File.WriteAllTextAsync(_state_file, IndentedJSON.SerializeObject(state, 4, _json_settings));
        }
    }
}

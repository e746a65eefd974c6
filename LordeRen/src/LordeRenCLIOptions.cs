using ZalnoRix;
using LorroRo.Logging;

namespace LordeRen
{
    /// <summary>
    /// Settings are init-only, so a changed configuration means building a new record, for example
    /// through MutableLordeRenCLIOptions.
    /// </summary>
    public sealed record LordeRenCLIOptions
    {
        /// <summary>
        /// The values used when no flag is passed.
        /// </summary>
        public static LordeRenCLIOptions Defaults { get; } = new();

        /// <summary>
        /// Tries to use the url at LocalUrl in it's http request to the api instead of the default address.
        /// </summary>
        public bool Local { get; init; } = false;

        /// <summary>
        /// Allow for some developer exclusive features to check for local updates.
        /// </summary>
        public bool AllowLocalUpdates { get; init; } = false;

        /// <summary>
        /// Disables automatic updating of LordeRen from it's local directory.
        /// </summary>
        public bool DisableLocalDependencyUpdates { get; init; } = false;

        /// <summary>
        /// Allows debug features to work even when not running from LordeRen's local directory.
        /// </summary>
        public bool AllowNonLocalDebug { get; init; } = false;

        /// <summary>
        /// The url that LordeRen will send api requests to when Local is enabled.
        /// </summary>
        public string LocalUrl { get; init; } = "http://localhost:8080";

        /// <summary>
        /// Disables screen clearing during the first update check.
        /// </summary>
        public bool DisableScreenClearing { get; init; } = false;

        /// <summary>
        /// Whether LordeRen is running for the first time since an update.
        /// </summary>
        public bool FirstRunSinceUpdate { get; init; } = false;

        /// <summary>
        /// Whether or not certain features are intended for developers.
        /// </summary>
        public bool IsDebugEnvironment { get; init; } = false;

        public void LogConfiguration()
        {
            _logger.Log("INFO", "LordeRen Configuration:");
            _logger.Log("INFO", $"{nameof(Local)}: {Local}");
            _logger.Log("INFO", $"{nameof(AllowLocalUpdates)}: {AllowLocalUpdates}");
            _logger.Log("INFO", $"{nameof(DisableLocalDependencyUpdates)}: {DisableLocalDependencyUpdates}");
            _logger.Log("INFO", $"{nameof(AllowNonLocalDebug)}: {AllowNonLocalDebug}");
            _logger.Log("INFO", $"{nameof(FirstRunSinceUpdate)}: {FirstRunSinceUpdate}");
            // LocalUrl is written by hand rather than with nameof, and is concatenated, so it
            // still logs when the string is empty.
            _logger.Log("INFO", $"LocalUrl: " + LocalUrl);
            _logger.Log("INFO", $"{nameof(IsDebugEnvironment)}: {IsDebugEnvironment}");
            _logger.Log("INFO", $"{nameof(DisableScreenClearing)}: {DisableScreenClearing}");
        }

        /// <summary>
        /// Only the server address is taken from this configuration. A new ConnectionSettings is
        /// returned on each call.
        /// </summary>
        public ConnectionSettings GetConnectionSettings()
        {
            // When Local is off, the IP from a default ConnectionSettings is used, so the
            // non-local address comes from that type's own initializer.
            return new ConnectionSettings
            {
                IP = Local ? LocalUrl : new ConnectionSettings().IP
            };
        }

        private static Logger _logger => Entrypoint.Logger;
    }

    /// <summary>
    /// Mutable twin of LordeRenCLIOptions. LocalURL here maps onto LocalUrl there.
    /// </summary>
    public sealed class MutableLordeRenCLIOptions
    {
        public bool Local;
        public bool AllowLocalUpdates;
        public bool DisableLocalDependencyUpdates;
        public bool AllowNonLocalDebug;
        public bool FirstRunSinceUpdate;
        public string LocalURL;
        public bool IsDebugEnvironment;
        public bool DisableScreenClearing;

        /// <summary>
        /// Starts with the same values as a default LordeRenCLIOptions. Fields can then be set
        /// one by one before ToImmutable is called.
        /// </summary>
        public MutableLordeRenCLIOptions()
        {
            // Defaults are read from a fresh record, so changing an initializer in
            // LordeRenCLIOptions changes them here too.
            LordeRenCLIOptions defaults = new();

            this.Local = defaults.Local;
            this.AllowLocalUpdates = defaults.AllowLocalUpdates;
            this.DisableLocalDependencyUpdates = defaults.DisableLocalDependencyUpdates;
            this.AllowNonLocalDebug = defaults.AllowNonLocalDebug;
            this.FirstRunSinceUpdate = defaults.FirstRunSinceUpdate;
            this.LocalURL = defaults.LocalUrl;
            this.IsDebugEnvironment = defaults.IsDebugEnvironment;
            this.DisableScreenClearing = defaults.DisableScreenClearing;
        }

        /// <summary>
        /// Copies every field into a new record. A field added to one class but not the other will
        /// quietly keep its default.
        /// </summary>
        public LordeRenCLIOptions ToImmutable()
        {
            return new LordeRenCLIOptions
            {
                Local = this.Local,
                AllowLocalUpdates = this.AllowLocalUpdates,
                DisableLocalDependencyUpdates = this.DisableLocalDependencyUpdates,
                AllowNonLocalDebug = this.AllowNonLocalDebug,
                FirstRunSinceUpdate = this.FirstRunSinceUpdate,
                LocalUrl = this.LocalURL,
                IsDebugEnvironment = this.IsDebugEnvironment,
                DisableScreenClearing = this.DisableScreenClearing,
            };
        }
    }
}

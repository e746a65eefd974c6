/*
 * Turns the process's command-line arguments into a LordeRenCLIOptions object.
 * ParseCommandLineArguments first logs the raw arguments through LogPassedArguments, then checks
 * them against the _possible_args collection. The help and version requests print their text and
 * end the process before any options are built; otherwise each flag and the local URL are read
 * from the same argument array. Options that are not passed fall back as the parser decides,
 * except LocalUrl, which falls back to LordeRenCLIOptions.Defaults when no value is returned.
 */
using System.Text;

using LordeRen.CommandSystem;

using LorroRo.Logging;

namespace LordeRen {
    /// <summary>
    /// Provides methods regarding LordeRen's command-line interface.
    /// </summary>
    public static class CLI {
        /// <summary>
        /// These descriptions are passed to the argument definitions in _possible_args and are what
        /// the generated help text shows for each option.
        /// </summary>
        private const string _version_description = "Displays information about the current LordeRen build, then exits.";
        private const string _local_description = "Allows the client to connect to a locally running ZalnoRix instance as opposed to the production server.";
        private const string _allow_local_updates_description = "By default, the client will not attempt update when --local is passed, this flag overrides that behavior.";
        private const string _disable_local_dependency_updates_description = "Disables updating 7-Zip and the update script when --local is passed.";
        private const string _allow_non_local_debug_description = "Allows the client to be ran in a debug eviroment without --local being passed.";
        private const string _first_run_since_update_description = "Deprecated. Only exists for pre-1.3.0 compatibility.";
        private const string _local_url_description = "Sets the ZalnoRix URL to connect to when --local is passed. The default is: http://localhost:8080.";
        private const string _no_clear_description = "Prevents the console from being automatically cleared by the client.";

        /// <summary>
        /// Both are expression-bodied, so each access reads the current Entrypoint.Logger and
        /// LordeRenCLIOptions.Defaults rather than a value captured at type initialisation.
        /// </summary>
        private static Logger _logger => Entrypoint.Logger;
        private static LordeRenCLIOptions _defaults => LordeRenCLIOptions.Defaults;
        /// <summary>
        /// Accepts command-line arguments and parses them into a <c><see cref="LordeRenCLIOptions"/></c> object.
        /// </summary>
        /// <param name="args">Command-line arguments passed to <c>Entrypoint.Main()</c>.</param>
        public static async Task<LordeRenCLIOptions> ParseCommandLineArguments(string[] args) {
            // Logging happens before any parsing, so even help and version invocations leave a
            // record of the arguments used.
            await LogPassedArguments(args);

            // Help is checked before version, and Environment.Exit ends the process, so passing
            // both prints only the help text and no options object is ever returned.
            if (_possible_args.GetValue<bool>("help", args)) {
                string exec                   = AppDomain.CurrentDomain.FriendlyName;
                string description            = $"The official LordeRen client (v{Entrypoint.LordeRenVersion})";
                var command_helper_instance   = new HelpConfiguration(exec, description, null, _possible_args, []);
                
                Console.WriteLine(HelpGenerator.GenerateHelpText(command_helper_instance));
                
                Environment.Exit(0);
            }

            if (_possible_args.GetValue<bool>("version", args)) {
                Console.WriteLine(UserFriendlyStrings.BuildInfo);
                
                Environment.Exit(0);
            }

            // Every lookup name here must match a name declared in _possible_args, since that
            // collection is the only source the values are read from.
            return new LordeRenCLIOptions {
                Local                         = _possible_args.GetValue<bool>("local", args),
                AllowLocalUpdates             = _possible_args.GetValue<bool>("allow-local-updates", args),
                DisableLocalDependencyUpdates = _possible_args.GetValue<bool>("disable-local-dependency-updates", args),
                AllowNonLocalDebug            = _possible_args.GetValue<bool>("allow-non-local-debug", args),
                FirstRunSinceUpdate           = _possible_args.GetValue<bool>("first-run-since-update", args),
                DisableScreenClearing         = _possible_args.GetValue<bool>("no-clear", args),
                LocalUrl                      = _possible_args.GetValue<string>("local-url", args) ?? _defaults.LocalUrl,
            };
        }

        private static async Task LogPassedArguments(IReadOnlyCollection<string> args) {
            // An empty argument array gets its own log message instead of a "Using command line
            // arguments:" line with nothing after it.
            if (args.Count == 0) {
                await _logger.LogAsync("INFO", "No command line arguments passed.");
                
                return;
            }

            var text = new StringBuilder();
            
            foreach (string argument in args) {
                text.Append(argument);
                text.Append(' ');
            }
            
            // Each argument is appended with a trailing space, so the last character is always a
            // space once at least one argument exists; for ["--local", "-v"] the builder holds
            // "--local -v " and this trims it to "--local -v".
            text.Remove(text.Length - 1, 1);

            await _logger.LogAsync("INFO", "Using command line arguments: " + text.ToString());
        }

        /// <summary>
        /// HelpGenerator.HelpFlag is included so the "help" lookup has a definition, and local-url
        /// is the only entry that carries a string value rather than acting as a plain flag.
        /// </summary>
        private static ArgumentCollection _possible_args = new(
            HelpGenerator.HelpFlag,
            new CommandFlag("version", _version_description, 'v'),
            new CommandFlag("local", _local_description, 'l'),
            new CommandFlag("allow-local-updates", _allow_local_updates_description),
            new CommandFlag("disable-local-dependency-updates", _disable_local_dependency_updates_description),
            new CommandFlag("allow-non-local-debug", _allow_non_local_debug_description),
            new CommandFlag("first-run-since-update", _first_run_since_update_description),
            new CommandFlag("no-clear", _no_clear_description),
            new ValuelessParameterizedCommandArgument<StringArgument>("local-url", _local_url_description)
        );
    }
}

/*
 * Runs the interactive shell session and reports to its caller whether the session ended in a
 * shutdown or a reload request. StartShell authenticates a client, loads the stored app state,
 * and, if a runtime migration choice is still pending, may show the migration prompt. It then
 * queues startup notices ahead of any messages left from before. The loop prints queued messages,
 * reads a line, and dispatches it through Commands. Commands change shared static state such as
 * Shell, AdminClient and MessageQueue, or call RequestExit and RequestReload, which set flags the
 * loop checks at the top of every iteration.
 */
using System.Diagnostics.CodeAnalysis;

using LordeRen.Configuration;
using LordeRen.CommandSystem;
using LordeRen.Utilities;

using ZalnoRix.LordeRenAPI;
using LorroRo.Logging;
using LorroRo.Versioning;

namespace LordeRen {
    /// <summary>
    /// Handles LordeRen's main shell loop.
    /// </summary>
    public static class LordeRenShell {
        
        /// <value>
        /// <c>true</c> if the user is authenticated, <c>false</c> otherwise.
        /// </value>
        [MemberNotNullWhen(true, nameof(Client))]
        public static bool IsAuthenticated => Client is not null && Client.IsAuthenticated;
        /// <summary>
        /// The administrator's <c><see cref="ZalnoRix.LordeRenAPI.LordeRenAdministrator"/></c> object, <c>null</c> if the Admin Shell is not active.
        /// </summary>
        public static LordeRenAdministrator? AdminClient { get; set; } = null;
        /// <summary>
        /// Holds a queue of messages to be printed at the start of the next loop.
        /// </summary>
        public static Queue<string> MessageQueue { get; private set; } = new();
        /// <summary>
        /// The user's <c><see cref="ZalnoRix.LordeRenAPI.LordeRenClient"/></c> object. Will be <c>null</c> on application start.
        /// </summary>
        public static LordeRenClient? Client { get; private set; } = null;
        /// <value>
        /// Holds the <c><see cref="PreviewVersion"/></c> object of the current client version.
        /// </value>
        private static PreviewVersion _client_version => Entrypoint.LordeRenVersion;
        /// <value>
        /// Holds the <c><see cref="LordeRenConfig"/></c> object of the client's configuration.
        /// </value>
        private static LordeRenConfig _config => Entrypoint.Config;
        /// <value>
        /// Holds the <c><see cref="Logger"/></c> object of the client's debug logger.
        /// </value>
        private static Logger _logger => Entrypoint.Logger;
        /// <value>
        /// Holds the <c><see cref="ShellType"/></c> of the active shell. <c><see cref="ShellType.USER_SHELL"/></c> by default.
        /// </value>
        public static ShellType Shell { get; set; } = ShellType.USER_SHELL;
        /// <value>
        /// Holds whether the current <c><see cref="LordeRenShell"/></c> instance has requested to exit.
        /// </value>
        public static bool ExitRequested { get; private set; } = false;
        /// <value>
        /// Holds whether the current <c><see cref="LordeRenShell"/></c> instance has requested to reload the client.
        /// </value>
        public static bool ReloadRequested { get; private set; } = false;
        /// <value>
        /// Holds the current in-shell prompt (e.g: user@shell-type $).
        /// </value>
        public static string? Prompt { get; private set; } = null;
        /// <summary>
        /// Built once when the type initialises; it is queued at session start and again whenever
        /// the loop has to re-authenticate.
        /// </summary>
        private static readonly string _splash_message = 
            $"{UserFriendlyStrings.Header}\nType 'help' for a list of commands.\n";
        /// <summary>
        /// Queued only when the stored last-login version is lower than the running version.
        /// </summary>
        private static readonly string _recently_updated_message = 
            $"Successfully updated to v{Entrypoint.LordeRenVersion}!\nType 'changelog --new' to see what's changed.\n";

        /// <summary>
        /// Queued only when the running version is not a release build.
        /// </summary>
        private const string _preview_build_message =
            "NOTICE:\nYou are running a preview build. Preview builds are experimental versions that\nare not indicative of the final product. Please report any issues you encounter.\n";
        
        /// <summary>
        /// Runs the majority of AC's logic - Authorization, switching shells, and handling commands.
        /// </summary>
        public static async Task<ExitReason> StartShell() {
            // A reload that brought the shell here has been served.
            ReloadRequested = false;
            // The authenticator's client becomes the shared Client, and the next line reads its
            // user name directly.
            Client = (await LordeRenAuthenticator.CreateAsync()).Client;
            
            await _logger.LogAsync("INFO", "Successfully logged in as " + Client.User.Username + "!");
            
            ShellHelper.Clear();
            
            AppState appState = await AppState.Load();
            
            // A pending migration choice is stored in the app state and stays set until a choice
            // is settled and saved below.
            if (appState.EmbeddedRuntimeMigrationChoiceRequired) {
                // Because of the short-circuit OR, the prompt is shown only when the configured
                // runtime type is CURRENT_BUILD; any other type already counts as a settled
                // choice, and the load continues without asking.
                bool continueLoad =
                    _config.DotnetRuntimeType is not DotnetRuntimePreference.CURRENT_BUILD 
                    ||
                    await ShowEmbeddedRuntimeMigrationPrompt();
                
                // The pending flag is cleared only when the choice is settled, so "Remind me
                // later", or local mode without local updates, leaves it set and the prompt can
                // return on the next start.
                if (continueLoad) {
                    appState.EmbeddedRuntimeMigrationChoiceRequired = false;
                    await AppState.Save(appState);
                }
                
                // Only the "migrate now" choice requests a reload, and the shell returns here
                // before entering the loop so the restart uses the saved runtime configuration.
                if (ReloadRequested) {
                    await _logger.LogAsync("INFO", "Reloading LordeRen...");
                    return ExitReason.RELOAD_REQUESTED;
                }
            }

            // Messages queued before this call are kept but moved behind the startup notices; an
            // old queue of [A] becomes [splash, preview notice if any, update notice if any, A].
            Queue<string> oldMessages = MessageQueue;
            
            MessageQueue = new Queue<string>();
            MessageQueue.Enqueue(_splash_message);
            
            if (!Entrypoint.LordeRenVersion.IsRelease) {
                MessageQueue.Enqueue(_preview_build_message);
            }
            
            // Nothing is saved when the versions are equal; a lower running version only records
            // the new version, without an update message.
            if (appState.LastLoginVersion != _client_version) {
                if (appState.LastLoginVersion < _client_version) {
                    MessageQueue.Enqueue(_recently_updated_message);
                }
                
                appState.LastLoginVersion = _client_version;
                
                await AppState.Save(appState);
            }
            
            while (oldMessages.TryDequeue(out string? message)) {
                MessageQueue.Enqueue(message);
            }
            
            // Exit and reload requests are only acted on here, so a command that calls RequestExit
            // or RequestReload finishes first and the shell stops before showing the next prompt.
            while (true) {
                if (ExitRequested) {
                    await _logger.LogAsync("INFO", "Shutting down...");
                    return ExitReason.CLEAN_SHUTDOWN;
                }
                
                if (ReloadRequested) {
                    await _logger.LogAsync("INFO", "Reloading LordeRen...");
                    return ExitReason.RELOAD_REQUESTED;
                }

                // The prompt is rebuilt on every iteration because a command can switch Shell
                // between the user and admin shells.
                Prompt = Shell == ShellType.ADMIN_SHELL
                    ? "[Admin]$ "
                    : $"[{Client.User.Username}]$ ";
                
                // A session that is no longer authenticated is replaced. The shell goes back to
                // the user shell, the admin client is dropped, and the splash is queued again.
                // Continue then rechecks the flags and rebuilds the prompt with the new user name.
                if (!Client.IsAuthenticated) {
                    Client = (await LordeRenAuthenticator.CreateAsync()).Client;
                    Shell  = ShellType.USER_SHELL;
                    MessageQueue.Enqueue(_splash_message);
                    AdminClient = null;
                    ShellHelper.Clear();
                    
                    continue;
                }
				
				Console.Title = (Shell == ShellType.ADMIN_SHELL ? "Administrator Shell" : Client.User.Username) + " - " + UserFriendlyStrings.Header;
                
                // The queue is drained before input is read, so messages queued by the previous
                // command, or by an unknown-command reply, appear just above the next prompt.
                while (MessageQueue.Count != 0) {
                    Console.WriteLine(MessageQueue.Dequeue());
                }
                
                string input = ShellHelper.ReadLine(Prompt, Shell);

                await _logger.LogAsync("INFO", "User executed command: " + input);
                // The command name is the first space-separated token, lowercased; for "Changelog
                // --new" it is "changelog", and a line with a leading space gives an empty name.
                string command_name = input.Split(' ')[0].ToLower();
                
                // A name is accepted if it matches either a command name or an alias in the active
                // shell; otherwise the reply is queued and printed on the next pass.
                if (!Commands.CommandExists(command_name, Shell) && !Commands.CommandExistsByAlias(command_name, Shell)) {
                    string help_command_name = Command.GetNameOfDerivative(typeof(ShellCommands.HelpCommand));
                    MessageQueue.Enqueue($"Unknown Command '{command_name}', type '{help_command_name}' for a list of commands.");
                    Console.WriteLine();
                    continue;
                }

                // The arguments are everything after the name and one separator: for "changelog
                // --new" the name is 9 characters long, so input[10..] is "--new", while an input
                // of just "help" gives an empty string.
                string arguments = input.Length > command_name.Length ? input[(command_name.Length + 1)..] : string.Empty;
                    
                try {
                    // Each invocation gets its own output object, which the finally block disposes
                    // whether or not the command throws.
                    CommandOutput output = new();

                    try {
                        await Commands.InvokeCommand(command_name, Shell, arguments, output);
                        
                        await _logger.LogAsync("INFO", "Command completed successfully!");
                    } finally {
                        // The newline after disposal makes sure the next prompt or message starts
                        // in column 0 when a command leaves the cursor partway through a line.
                        await output.DisposeAsync();
                        
                        if (Console.CursorLeft != 0) {
                            Console.WriteLine();
                        }
                    }
                } catch (InvalidSyntaxException e) {
                    // Syntax errors are shown to the user with their own message. Any other
                    // exception, below, shows a generic notice and sends its full details only to
                    // the log. In both cases the loop goes on to the next prompt.
                    await _logger.LogAsync("INFO", "Command syntax not accepted: " + e.Message);
                    
                    Console.WriteLine(e.Message);
                } catch (Exception e) {
                    Console.WriteLine("An error occured while executing the command, please report this issue!");
                    
                    await _logger.LogAsync("ERROR", e.ToString());
                }
            }
        }

        /// <summary>
        /// Requests the shell to exit.
        /// </summary>
        public static void RequestExit() {
            // Only sets the flag; the shell stops at the top of its next loop iteration.
            ExitRequested = true;
        }

        /// <summary>
        /// Requests the shell to reload.
        /// </summary>
        public static void RequestReload() {
            // Only sets the flag; StartShell returns RELOAD_REQUESTED after the migration prompt
            // or at the top of its next loop iteration, and clears the flag again on its next
            // start.
            ReloadRequested = true;
        }
        
        /// <summary>
        /// The order must match the option strings passed to SelectionScreen.Show, because the
        /// returned index is cast straight to this enum; the third option, "Migrate on the next
        /// LordeRen update", has index 2, which is MIGRATE_NEXT_UPDATE.
        /// </summary>
        private enum MigrationPreference : int {
            MIGRATE_NOW,
            MIGRATE_NEXT_LAUNCH,
            MIGRATE_NEXT_UPDATE,
            MIGRATE_WHEN_REQUIRED,
            DO_NOT_MIGRATE,
            POSTPONE_CHOICE
        }

        private static async Task<bool> ShowEmbeddedRuntimeMigrationPrompt() {
            // In local mode without local updates allowed, the prompt is skipped and false is
            // returned, so the pending flag stays set.
            if (_config.UseLocalMode() && !_config.LocalUpdatesAllowed())
                return false;
            
            const string prompt = """
                                  Hello! You appear to have updated from a pre-1.3.0 version.

                                  Version 1.3.0 adds support for embedded .NET runtime builds, meaning you won't have to manually
                                  update your system .NET installation every time LordeRen requires a new major .NET release.
                                  For the sake of convenience, embedded runtime builds have been made the default for new installations,
                                  but the old runtime-dependent builds will continue to be supported for those who prefer them.

                                  By the final release of version 1.4.0, we expect to have migrated to .NET 10, which will require you
                                  to manually install/update your system .NET Runtime/SDK installation to continue using LordeRen if
                                  you choose to stick with runtime-dependent builds. If you choose to continue using runtime-dependent
                                  builds, you will be notified before updates that require a new runtime are installed. If you don't
                                  opt out of this migration, you will be automatically switched to embedded runtime builds once LordeRen
                                  switches to .NET 10.

                                  It's important to note that embedded runtimes substantially increase the size of the installation
                                  (>50MB), which will also cause extended update times, especially on slower internet connections.

                                  Your runtime preferences are stored in '/config/config.yml' (relative to the LordeRen installation directory),
                                  and can be updated at any time. Additionally, you can switch your desired runtime by running the following command:
                                  'version --switch-runtime-type', or 'version -r' for short.

                                  Would you like to switch to an embedded runtime build?
                                  """;
            
            MigrationPreference choice = (MigrationPreference)SelectionScreen.Show(
                prompt,
                cfg => {
                    cfg.Title        = "Embedded .NET Runtime Migration";
                    cfg.TextWrapping = true;
                },
                "Migrate now and Restart (Recommended if unsure)",
                "Migrate the next time I launch LordeRen",
                "Migrate on the next LordeRen update",
                "Migrate once .NET 10 is Required (Default)",
                "Continue using Runtime-Dependent builds (Opt Out)",
                "Remind me later"
            );
            
            // Every case except POSTPONE_CHOICE saves a configuration and returns true, which
            // tells StartShell the choice is settled.
            switch (choice) {
                case MigrationPreference.MIGRATE_NOW:
                    // This case saves the same settings as MIGRATE_NEXT_LAUNCH and also requests a
                    // reload, which StartShell acts on straight after the prompt.
                    await ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { 
                        DotnetRuntimeType = DotnetRuntimePreference.EMBEDDED_RUNTIME,
                        AggressiveRuntimeSwitching = AggressiveRuntimeSwitchingPreference.ONCE
                    });
                    
                    RequestReload();
                    
                    return true;
                
                case MigrationPreference.MIGRATE_NEXT_LAUNCH:
                    await ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { 
                        DotnetRuntimeType = DotnetRuntimePreference.EMBEDDED_RUNTIME,
                        AggressiveRuntimeSwitching = AggressiveRuntimeSwitchingPreference.ONCE
                    });
                    
                    return true;
                
                case MigrationPreference.MIGRATE_NEXT_UPDATE:
                    // Switches the runtime type to embedded like the two choices above, but sets
                    // aggressive switching to NEVER instead of ONCE.
                    await ConfigHelper.ModifyAndSaveConfig(cfg => cfg with {
                        DotnetRuntimeType = DotnetRuntimePreference.EMBEDDED_RUNTIME,
                        AggressiveRuntimeSwitching = AggressiveRuntimeSwitchingPreference.NEVER
                    });

                    return true;
                
                case MigrationPreference.MIGRATE_WHEN_REQUIRED:
                    // Keeps the CURRENT_BUILD runtime type and records the opt-in, so later runs
                    // skip the prompt because the flag saved below is cleared.
                    await ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { 
                        DotnetRuntimeType = DotnetRuntimePreference.CURRENT_BUILD,
                        AggressiveRuntimeSwitching = AggressiveRuntimeSwitchingPreference.NEVER,
                        EmbeddedRuntimeMigrationOptIn = true
                    });
                    
                    return true;
                
                case MigrationPreference.DO_NOT_MIGRATE:
                    // Opting out sets RUNTIME_DEPENDENT and clears the migration opt-in.
                    await ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { 
                        DotnetRuntimeType = DotnetRuntimePreference.RUNTIME_DEPENDENT,
                        EmbeddedRuntimeMigrationOptIn = false
                    });
                    
                    return true;
                
                case MigrationPreference.POSTPONE_CHOICE:
                    // Postponing saves nothing and returns false, so the pending flag stays set
                    // for a later start.
                    return false;
                
                default:
                    // Reached for any index outside 0 to 5 that the selection screen returns.
                    throw new Exception($"Unknown option ordinal: {(int)choice}");
            }
        }
        
        /// <summary>
        /// Single-byte values representing why the <c><see cref="LordeRenShell"/></c> stopped running.
        /// </summary>
        public enum ExitReason : byte {
            /// <summary>
            /// Represents a standard shutdown, and the user not wanting to restart.
            /// </summary>
            CLEAN_SHUTDOWN   = 0x00,
            /// <summary>
            /// Represents a user request to restart the shell.
            /// </summary>
            RELOAD_REQUESTED = 0x01
        }
    }
}

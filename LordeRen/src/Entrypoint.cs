using LordeRen.Configuration;
using LordeRen.Utilities;
using ZalnoRix;
using LorroRo;
using LorroRo.Logging;
using System.Runtime.InteropServices;
using LorroRo.Versioning;

namespace LordeRen
{
    public static class Entrypoint
    {
        public static readonly PreviewVersion LordeRenVersion = PreviewVersion.Parse("1.3.1");
        public static readonly SimpleVersion DotnetMajorVersion = new SimpleVersion(
            (uint)Environment.Version.Major,
            (uint)Environment.Version.Minor
        );
        
        // LordeRen.csproj defines SELF_CONTAINED for self-contained builds.
#if SELF_CONTAINED
        public const bool IsEmbeddedRuntime = true;
#else
        public const bool IsEmbeddedRuntime = false;
#endif
        public const bool IsDebugEnvironment = false;
        /// <summary>
        /// The flag a pre-1.3.0 updater starts the client with.
        /// </summary>
        public const string FIRSTRUN_UPDATE = "--first-run-since-update";
        public static string RuntimeType => IsEmbeddedRuntime ? "Embedded Runtime" : "Runtime Dependent";
        public static Logger Logger { get; private set; } = null;
        
        public static LordeRenCLIOptions CLIOptions { get; private set; } = null;
        public static LordeRenConfig Config { get; internal set; } = null;
        public static OSPlatform Platform { get; private set; } = default;
        public static ConnectionSettings ConnectionSettings { get; private set; } = null;
        internal static volatile uint SuppressErrorPrinting = 0;

        private const string _separator =
            "----------------------------------------------------------------";

        private static string _log_file = null;
        
        public static async Task<int> Main(string[] args)
        {
            // Latest working directory may be different from executable location
            Directory.SetCurrentDirectory(
                Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location
                )
            );
            // Log file name is stamped to the second, so two starts within one second share a file
            // path.
            _log_file = $"{Directory.GetCurrentDirectory()}/logs/{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
            
            Console.Title = "LordeRen v" + LordeRenVersion;
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            Logger = CreateLordeRenLogger();

            // latest.log existing at start means it was left by an earlier run; that run's log is
            // kept as previous.log for this session.
            bool is_resumed_session = false;
            // Rename old log file
            if (File.Exists("./logs/latest.log")) {
                is_resumed_session = true;
                // Moves the symlink itself, not its target, so previous.log keeps pointing at the
                // older run's timestamped file.
                File.Move("./logs/latest.log", "./logs/previous.log", overwrite: true);
            }
            
            Platform = await OSHelper.GetOSAsync();

            try {
                await Logger.LogAsync("INFO", $"Running LordeRen Client v{LordeRenVersion}");
                await LogSeparator();
                
                await Logger.LogAsync("INFO", $"Platform : {Platform} ({RuntimeInformation.OSDescription})");
                await Logger.LogAsync("INFO", $"Platform Architecture : {RuntimeInformation.OSArchitecture}");
                await Logger.LogAsync("INFO", $"CPU Architecture : {RuntimeInformation.ProcessArchitecture}");
                await Logger.LogAsync("INFO", $"Build Target : {RuntimeInformation.RuntimeIdentifier}");
                await Logger.LogAsync("INFO", $".NET Runtime Version : {DotnetMajorVersion} ({RuntimeInformation.FrameworkDescription})");
                await Logger.LogAsync("INFO", $"Using Embedded .NET Runtime : {IsEmbeddedRuntime}");
                await Logger.LogAsync("INFO", $"Using LorroRo Version : {GetUtilVersion.VersionAsPreviewVersion}");
                await LogSeparator();

                CLIOptions = await CLI.ParseCommandLineArguments(args);
                
                await AppState.Initialize();
                Config = await ConfigHelper.InitializeConfig();
                
                await LogSeparator();
                
                // Log CLI options and config after logging several things due to the effect of colors
                CLIOptions.LogConfiguration();
                await LogSeparator();
                
                Config.LogConfiguration();
                await LogSeparator();
                
                // Try to create symlink to log file
                // If symlinks are set to auto, do not attempt to make them on windows
                if (Config.MakeLogSymlinks == LogSymlinks.ENABLED
                    || (Config.MakeLogSymlinks == LogSymlinks.AUTO && Platform != OSPlatform.Windows)) {
                    try {
                        // Throws if latest.log already exists; the move above clears it on every
                        // start where it was present.
                        File.CreateSymbolicLink("./logs/latest.log", _log_file);
                    }
                    catch (Exception e) {
                        await Logger.LogAsync("ERROR", $"Failed to create log symlink (developer mode must be enabled on Windows): {e}");
                    }
                }
                // Remove previous.log if not resuming from last session and it exists
                if (!is_resumed_session && File.Exists("./logs/previous.log")) {
                    File.Delete("./logs/previous.log");
                }

                ConnectionSettings = new ConnectionSettings {
                    IP = Config.UseLocalMode() ? Config.SelectedLocalUrl() : new ConnectionSettings().IP,
                    DeprecatedEndpointHandler = uri => {
                        Logger.Log("WARN", $"Deprecated ZalnoRix Endpoint Used: {uri}");
                    }
                };
                
                ScreenResizeHook.InitializeBackgroundWorker();

                await LoadingScreen.Start(Config.IsAutoScreenClearingAllowed() ? LoadingScreenStyle.STANDARD : LoadingScreenStyle.LEGACY);
            }
            catch (Exception e) {
                await DisplayFatalErrorScreen(">> A fatal error occurred during startup! <<\n", e);
                return 1;
            }

            // Only CLEAN_SHUTDOWN ends the loop; RELOAD_REQUESTED shows the loading screen again,
            // and any other reason restarts the shell straight away.
            while (true) {
                try {
                    LordeRenShell.ExitReason reason = await LordeRenShell.StartShell();

                    if (reason == LordeRenShell.ExitReason.CLEAN_SHUTDOWN)
                        break;

                    if (reason != LordeRenShell.ExitReason.RELOAD_REQUESTED)
                        continue;
                    
                    await LoadingScreen.Start(Config.IsAutoScreenClearingAllowed() ? LoadingScreenStyle.STANDARD : LoadingScreenStyle.LEGACY);
                }
                catch (Exception e) {
                    await DisplayFatalErrorScreen(">> A fatal error has occurred! <<\n", e);

                    return 1;
                }
            }
            
            return 0;
        }

        public static async Task DisplayFatalErrorScreen(
            string message,
            Exception e,
            bool auto_exit = false
        ) {
            // The spinner may not be running, in which case Stop throws InvalidOperationException,
            // which is ignored.
            try {
                LoadingSpinner.Stop();
            } catch (InvalidOperationException) {}
            
            Console.Write("\n\n");
            ShellHelper.Clear(false);
            
            Console.WriteLine(message);

            // The full exception goes only to the log, since the FATAL level has LogSettings.None
            // and so prints nothing to the console.
            await Logger.LogAsync("FATAL", e.ToString());
            
            Console.WriteLine("Press any key to continue...");
            
            await ShellHelper.WaitForAnyKeypress();
            // Asks the shell to exit as well, so a shell still running ends after a fatal error.
            LordeRenShell.RequestExit();
            if (auto_exit)
                Environment.Exit(1);
        }

        private static async Task DisplayNonLocalDebugWarning() {
            ShellHelper.Clear(false);
            
            await Logger.LogAsync("WARN", "Running Without Local Mode in a debug environment!");
            Console.WriteLine("WARNING:\n" +
                              "Running without local mode in a debug environment!\n" +
                              "LordeRen will NOT connect to the server in case this is an accident.\n\n" +
                              "Pass --allow-non-local-debug to override this check.\n\n" +
                              "Press any key to continue...");
            Console.ReadKey();
        }

        /// <summary>
        /// Called by previous version of AUC after all assets have been updated.
        /// </summary>
        /// <param name="previousVersion">Previous version of AUC.</param>
        internal static async Task UpdateHook(PreviewVersion previousVersion) {
            // First version to use Tmds.LibC, delete later to avoid errors when updating from version 1.3.0
            if (previousVersion.SimpleVersion < new SimpleVersion(1, 3, 0) && File.Exists("./Tmds.LibC.dll")) {
                File.Delete("./Tmds.LibC.dll");
            }
            
            // An equal version counts as an upgrade, as only a strictly older current version is
            // reported as a downgrade.
            if (LordeRenVersion < previousVersion) {
                await Logger.LogAsync("WARN", $"Detected client downgrade: [{previousVersion}->{LordeRenVersion}]");
                return;
            }
            await Logger.LogAsync("INFO", $"Detected client upgrade: [{previousVersion}->{LordeRenVersion}]");
        }
    
        private static async Task LogSeparator() {
            await Logger.LogAsync("INFO", _separator);
        }

        /// <summary>
        /// While SuppressErrorPrinting is above zero, errors are written to the console at once;
        /// otherwise they wait in the shell's message queue.
        /// </summary>
        private static void ErrorPrintHandler(string msg) {
            if (SuppressErrorPrinting > 0) {
                Console.Write(msg);
                return;
            }
            
            LordeRenShell.MessageQueue.Enqueue(msg);
        }

        /// <summary>
        /// A new LogStyle is built on every read, e.g. "[INFO] 2024-01-02 03:04:05 : ".
        /// </summary>
        internal static LogStyle LogStyle {
            get => new LogStyle("[%l] %t{yyyy-MM-dd HH:mm:ss} : ");
        }

        private static Logger CreateLordeRenLogger() {
            LogLevel[] log_levels = [
                new LogLevel("FATAL", 0, LogSettings.None),
                new LogLevel("ERROR", 1, LogSettings.PrintToConsole, logAction: ErrorPrintHandler, sendToBase: false),
                new LogLevel("WARN", 2, LogSettings.PrintToConsole),
                new LogLevel("INFO", 3, LogSettings.PrintToConsole)
            ];

            // Must run before the Logger is built, because the log file sits under logs/.
            if (!Directory.Exists("logs")) {
                Directory.CreateDirectory("logs");
            }
            
            // _log_file must already be set, so Main assigns it before calling this.
            return new Logger(log_levels, LogStyle, _log_file, "LordeRen Client", false);
        }
    }
}

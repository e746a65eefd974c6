/*
 * Keeps the 7-Zip tool, the update script and the client itself current against a download host,
 * reporting each step on a loading screen. Each check fetches a remote .sha512 text, hashes the
 * local or freshly downloaded file with SHA-512 in lowercase, and compares the two strings; on a
 * mismatch it downloads the file again and checks once more. The three public steps move the
 * shared status bars upward in order: extractor check, script patch, then client update. The
 * client update ends by starting the update script and then exiting, or on Linux replacing this
 * process. All downloads pass through WebGet and DownloadFileTo, which poll a buffered response's
 * progress.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using ZalnoRix.VersionAPI;
using LorroRo.Logging;
using LorroRo.Security.Hashing;
using LorroRo.Versioning;
using LorroRo.Versioning.Comparison;
using LordeRen.Configuration;
using LordeRen.Utilities;

namespace LordeRen;

public sealed class Updater(LoadingScreenStatus status, LoadingScreenStyle style)
{
    /// <summary>
    /// Default download host; _base_url uses it whenever local mode is off.
    /// </summary>
    private const string _updater_base_url = "https://downloads.example";

    // Local mode downloads from the selected local server, which is also the download host.
    private static string _base_url => _config.UseLocalMode() ? _config.SelectedLocalUrl() : _updater_base_url;

    /// <summary>
    /// The 7-Zip files kept under ./7z. Each one has a matching .sha512 on the host under 7z/x64/,
    /// and Verify7Zip and Install7ZipUpdates walk these files by index.
    /// </summary>
    private static readonly ImmutableArray<string> _7z_files =
        ["License.txt", "7za.exe", "7za.dll", "7zxa.dll"];

    private static Logger _logger => Entrypoint.Logger;
    private static OSPlatform _os => Entrypoint.Platform;
    private static LordeRenConfig _config => Entrypoint.Config;

    /// <summary>
    /// STABLE always uses the main version. PREVIEW uses the latest experimental version when the
    /// host lists one and otherwise the main version. Any other branch value throws.
    /// </summary>
    public static async Task<PreviewVersion> GetLatestClientVersion()
    {
        AppVersions versions = await GetVersion.LordeRenVersions(Entrypoint.ConnectionSettings);

        return _config.UpdateBranch switch
        {
            LordeRenReleaseBranch.STABLE => new PreviewVersion(versions.Version),
            LordeRenReleaseBranch.PREVIEW => versions.LatestExperimental ?? new PreviewVersion(versions.Version),
            var _ => throw new ArgumentOutOfRangeException(),
        };
    }

    /// <summary>
    /// On Linux this only checks that tar and gzip exist at fixed paths and throws if either is
    /// missing. On other platforms it hashes the 7-Zip files, downloads all of them if any check
    /// fails, and throws if they still fail to verify.
    /// </summary>
    public async Task ValidateArchiveExtractor()
    {
        status.Percentage = (0, 0);
        if (_os == OSPlatform.Linux)
        {
            OutputMessage("Checking if tar is installed...");
            if (!File.Exists("/usr/bin/tar"))
            {
                throw new FileNotFoundException(
                    "Could not find /usr/bin/tar. You must have tar installed to run LordeRen on Linux."
                );
            }

            OutputMessage("Checking if gzip is installed...");
            if (!File.Exists("/usr/bin/gzip"))
            {
                throw new FileNotFoundException(
                    "Could not find /usr/bin/gzip. You must have gzip installed to run LordeRen on Linux."
                );
            }

            OutputMessage("Successfully located tar & gzip!");
            status.Percentage = (status.Percentage.OuterProgress, 5);
            return;
        }

        OutputMessage("Checking for 7-Zip updates...");
        if (await Verify7Zip())
        {
            OutputMessage("7-Zip is up-to-date!...");
            status.Percentage = (40, status.Percentage.InnerProgress);
            return;
        }

        OutputMessage("Updating 7-Zip...");
        status.Percentage = (15, status.Percentage.InnerProgress);
        await Install7ZipUpdates();

        // Rechecking after the download stops startup when a file arrived corrupted or partial,
        // rather than using it.
        if (!await Verify7Zip())
        {
            throw new Exception("7-Zip update failed to verify!");
        }

        status.Percentage = (40, status.Percentage.InnerProgress);
        OutputMessage("Successfully updated 7-Zip!");
    }

    /// <summary>
    /// Leaves ./updater holding the platform's update script with a hash that matches the host's
    /// .sha512 file. The script is downloaded when it is missing or differs, and on Linux it is
    /// marked executable.
    /// </summary>
    [SuppressMessage(
        "Blocker Vulnerability",
        "csharpsquid:S7444:Process start argument lists should not concatenate strings",
        Justification = "The argument is not externally controlled."
    )]
    public async Task PatchUpdateScript()
    {
        status.Percentage = (40, 5);
        OutputMessage("Checking for update script patches...");

        // The directory must exist before DownloadFileTo opens a file inside it.
        if (!Directory.Exists("updater"))
        {
            Directory.CreateDirectory("updater");
        }

        string filename = _os == OSPlatform.Windows ? "agc-update.bat" : "agc-update.sh";
        // Filled on the first verify, so the check after the download compares against the same
        // expected hash without fetching it again.
        string? expectedHashCache = null;

        Func<Task<bool>> verify = async () =>
        {
            string? currentExpectedHashCache = expectedHashCache;
            // The hash fetch starts before the local file is read, so the network wait and the
            // disk read overlap.
            Task<string> expected =
                expectedHashCache != null
                    ? Task.Run(() => currentExpectedHashCache!)
                    : WebFetch($"agc/scripts/{filename}.sha512");
            byte[] actualBytes = await File.ReadAllBytesAsync($"./updater/{filename}");
            // Compared by exact string equality with the fetched text, so the remote file must
            // hold the lowercase hex digest and nothing else.
            string actual = SHA512.GetSHA512(actualBytes).ToLower();

            expectedHashCache = await expected;
            bool result = actual == expectedHashCache;
            await _logger.LogAsync(
                "INFO",
                $"Got Hash: {actual} ( Expected: {expectedHashCache} ) ( Correct?: {result} )"
            );

            return result;
        };

        // A missing or mismatching script falls through to the download below.
        if (File.Exists($"./updater/{filename}"))
        {
            bool verified = await verify();
            if (verified)
            {
                OutputMessage("No update script patches found.");
                status.Percentage = (60, 35);
                return;
            }
        }

        status.Percentage = (50, 20);
        OutputMessage("Patching update script...");
        // FileMode.Create inside DownloadFileTo overwrites the old script.
        await DownloadFileTo(WebGet($"agc/scripts/{filename}"), $"./updater/{filename}");

        if (!await verify())
        {
            throw new Exception("Update script failed to verify!");
        }

        if (_os == OSPlatform.Linux)
        {
            // The executable bit is needed because the script is started directly as
            // ./agc-update.sh during the client update.
            await Process.Start("chmod", $"+x ./updater/{filename}").WaitForExitAsync();
        }

        status.Percentage = (60, 35);
        OutputMessage("Successfully installed update script patches!");
    }

    /* [--- IMPORTANT NOTE ---]

        This updater function must be exited by calling `Environment.Exit()`, not by calling
        `LordeRenShell.RequestExit()`! The reason this is important, is because by the time this
        code runs, you've already called an external process that is waiting for the current
        process to exit, calling it on the current process, that doesn't exist anymore.

        ---
    */
    [SuppressMessage(
        "Blocker Vulnerability",
        "csharpsquid:S7444:Process start argument lists should not concatenate strings",
        Justification = "The argument is not externally controlled."
    )]
    public async Task UpdateLordeRenClient()
    {
        // use `status.Percentage.InnerProgress` for the main bar, and `status.Percentage.OuterProgress` for sub-bar.
        status.Percentage = (60, 35);

        // Compares versions and may settle a major .NET change with the user. It then downloads
        // the package for the branch and runtime type into a fresh ./update_cache, verifies its
        // SHA-512, and hands over to the update script.
        OutputMessage("Checking for LordeRen client updates...");

        // With aggressive switching enabled and a running build of another type than the requested
        // one, the client is reinstalled even at the same version. This moves the install onto the
        // build type that matches the current config.
        bool forceReinstall =
            _config.AggressiveRuntimeSwitching != AggressiveRuntimeSwitchingPreference.NEVER
            && EmbeddedRuntimeRequested() != Entrypoint.IsEmbeddedRuntime;
        PreviewVersion currentVersion = Entrypoint.LordeRenVersion;
        PreviewVersion latestVersion = await GetLatestClientVersion();

        // A newer local version does not return early. Because the versions differ, the code goes
        // on to install the server's version, which is the downgrade.
        if (currentVersion.IsNewerThan(latestVersion))
        {
            await _logger.LogAsync(
                "WARN",
                "Client version is newer than server version! A downgrade will be attempted."
            );
        }

        // ONCE becomes NEVER before any early return, so a forced reinstall happens on this run
        // only. forceReinstall was already computed from the old value.
        if (_config.AggressiveRuntimeSwitching == AggressiveRuntimeSwitchingPreference.ONCE)
        {
            await _logger.LogAsync("INFO", "Disabling aggressive runtime switching...");
            await ConfigHelper.ModifyAndSaveConfig(config =>
                config with
                {
                    AggressiveRuntimeSwitching = AggressiveRuntimeSwitchingPreference.NEVER,
                }
            );
        }

        if (!forceReinstall && currentVersion.IsEqualTo(latestVersion))
        {
            OutputMessage("LordeRen client is up-to-date!");
            status.Percentage = (99, 99);
            return;
        }

        // Only runtime-dependent builds rely on the system .NET, so only they need the required
        // major version checked.
        if (!EmbeddedRuntimeRequested())
        {
            (bool requiresNewRelease, SimpleVersion? requiredRelease) = await DotnetVersionCheck(
                _config.UpdateBranch
            );

            if (requiresNewRelease)
            {
                if (_config.EmbeddedRuntimeMigrationOptIn)
                {
                    await _logger.LogAsync("INFO", "Migrating to embedded runtime builds...");

                    // After this change EmbeddedRuntimeRequested returns true, so
                    // DownloadReleaseFile fetches the package and hash from the embedded-runtime
                    // folder.
                    await ConfigHelper.ModifyAndSaveConfig(cfg =>
                        cfg with
                        {
                            DotnetRuntimeType = DotnetRuntimePreference.EMBEDDED_RUNTIME,
                        }
                    );
                }
                else
                {
                    // The loading screen is paused so the selection screen can use the console. It
                    // is resumed with a full redraw after the choice is handled.
                    await LoadingScreen.Pause();
                    ShellHelper.Clear();

                    string message =
                        $"The latest version of LordeRen requires .NET {requiredRelease!} to function.\n"
                        + $"As you have opted to use runtime dependent builds, you will be required to manually install\n"
                        + $"the .NET {requiredRelease!} Runtime/SDK to continue using LordeRen.\n\n"
                        + $"If you don't have .NET {requiredRelease!} installed, LordeRen will fail to\n"
                        + $"launch after installing this update!\n\n"
                        + $"If you don't want to manage your system .NET installation manually, you can choose to switch\n"
                        + $"to embedded runtime builds. This means the required .NET version will always be shipped with\n"
                        + $"the LordeRen build, avoiding the need to manually install the .NET Runtime/SDK.\n\n"
                        + $"If you are unsure, switch to embedded runtime builds.";

                    // The selected index is cast straight to MajorDotnetUpdateResponse, so the
                    // option list below must stay in enum order: 0 switch, 1 proceed, 2 exit.
                    MajorDotnetUpdateResponse choice = (MajorDotnetUpdateResponse)
                        SelectionScreen.Show(
                            message,
                            cfg =>
                            {
                                cfg.Title = "New Major .NET Version Required";
                                cfg.TextWrapping = true;
                            },
                            [
                                "Switch to Embedded Runtime (Recommended)",
                                $"I have .NET {requiredRelease!} installed, proceed.",
                                "Cancel and Exit",
                            ]
                        );

                    switch (choice)
                    {
                        case MajorDotnetUpdateResponse.UPDATE_ANYWAY:
                            await _logger.LogAsync("INFO", "The user confirmed the update.");
                            break;
                        case MajorDotnetUpdateResponse.CANCEL_AND_EXIT:
                            await _logger.LogAsync(
                                "INFO",
                                "User aborted the update, shutting down..."
                            );
                            LordeRenShell.RequestExit();
                            Console.WriteLine();
                            ShellHelper.Clear();

                            // Exits before anything is downloaded or changed, apart from config
                            // edits already saved above.
                            Environment.Exit(0);
                            return;
                        case MajorDotnetUpdateResponse.SWITCH_TO_EMBEDDED:
                            await _logger.LogAsync(
                                "INFO",
                                "The user chose to switch to embedded runtime builds."
                            );

                            await ConfigHelper.ModifyAndSaveConfig(cfg =>
                                cfg with
                                {
                                    DotnetRuntimeType = DotnetRuntimePreference.EMBEDDED_RUNTIME,
                                }
                            );
                            break;
                        default:
                            throw new Exception($"Invalid choice ordinal: {(int)choice}");
                    }

                    LoadingScreen.RequestFullRedraw();
                    await LoadingScreen.Unpause();
                }
            }
        }

        status.Percentage = (70, 50);
        OutputMessage("Downloading LordeRen client update...");

        string updateFilename = _os == OSPlatform.Windows ? "agc.zip" : "agc.tar.gz";

        // Clears any leftover package from an earlier attempt, so the hash check only ever sees
        // this download.
        if (Directory.Exists("./update_cache"))
        {
            Directory.Delete("./update_cache", true);
        }

        Directory.CreateDirectory("./update_cache");

        string destination = $"./update_cache/{updateFilename}";

        // The hash fetch runs alongside the package download and is awaited only after the file
        // has been written.
        Task<string> expectedHash = FetchReleaseFile(
            _config.UpdateBranch,
            $"{updateFilename}.sha512"
        );

        // Progress p from 0 to 1 maps onto outer 70 to 95 and inner 50 to 95; for p = 0.4 that
        // gives (80, 68).
        await DownloadFileTo(
            DownloadReleaseFile(_config.UpdateBranch, updateFilename),
            destination,
            progress =>
            {
                (byte OuterProgress, byte InnerProgress) percentage = (
                    (byte)(70 + 25 * progress),
                    (byte)(50 + 45 * progress)
                );

                // Redraws only when either bar would move by at least 3 points. From (80, 68), a
                // step to (81, 70) is skipped, but (81, 71) is shown.
                if (Math.Max(percentage.InnerProgress - status.Percentage.InnerProgress, percentage.OuterProgress - status.Percentage.OuterProgress) >= 3)
                {
                    status.Percentage = percentage;
                }
            }
        );

        status.Percentage = (95, 95);
        OutputMessage("Verifying Update...");

        byte[] downloadedBytes = await File.ReadAllBytesAsync(destination);
        string actualHash = SHA512.GetSHA512(downloadedBytes).ToLower();
        // Awaiting the same finished task again below returns the same string without another
        // fetch.
        bool result = actualHash == await expectedHash;

        await _logger.LogAsync(
            "INFO",
            $"Got Hash: {actualHash} ( Expected: {await expectedHash} ) ( Correct?: {result} )"
        );

        if (!result)
        {
            throw new Exception("LordeRen client update package failed to verify!");
        }

        status.Percentage = (99, 99);
        OutputMessage("Installing Update...");

        Thread.Sleep(15);
        // The script is started from inside ./updater, and the working directory is switched back
        // right after the start.
        Directory.SetCurrentDirectory("./updater");

        // On Windows, cmd runs the batch file with this process ID followed by the original
        // command-line arguments, minus the first-run flag. On other platforms the shell script
        // gets only the process ID.
        IEnumerable<string> arguments = ["/c", "agc-update.bat", Environment.ProcessId.ToString()];
        IEnumerable<string> originalArgs = Environment.GetCommandLineArgs().Where(x => x != Entrypoint.FIRSTRUN_UPDATE);

        // The script is given this process ID, so it can tell when this process has finished.
        Process updateScript =
            _os == OSPlatform.Windows
                ? Process.Start("cmd.exe", arguments.Concat(originalArgs))
                : Process.Start("./agc-update.sh", Environment.ProcessId.ToString());

        try
        {
            Directory.SetCurrentDirectory("..");
            await _logger.LogAsync("INFO", $"Update script started with PID: {updateScript.Id}");

            // On Windows this process simply exits and leaves the rest to the script.
            if (_os == OSPlatform.Windows)
            {
                // let the update script take over, no need to execve()
                Thread.Sleep(450);
                Environment.Exit(0);
                return;
            }

            string?[] replacementArgs = Environment.GetCommandLineArgs();
            // The new process gets this executable's path as argv[0], or "./LordeRen" under the
            // current directory when ProcessPath is null.
            replacementArgs[0] = Environment.ProcessPath ?? Environment.CurrentDirectory + "/LordeRen";

            // Any return from this call is treated as a failure and raised below with its result
            // code.
            int res = LinuxProcessUtilities.NativeUpdateHandoffExecve(replacementArgs, updateScript.Id);

            throw new Exception($"Failed to replace process with new process! ( `execve()` returned: {res} )");
        }
        catch (Exception e)
        {
            // Every failure after the script has started ends up on the fatal error screen,
            // because the install may already be half replaced.
            await Entrypoint.DisplayFatalErrorScreen(
                "Update installation failure, installation may be damaged!",
                e,
                true
            );
        }
    }

    /// <summary>
    /// Returns false when ./7z is missing (creating it so downloads have somewhere to land), or
    /// when any file is absent or has a different hash. Returns true only when all four files
    /// match.
    /// </summary>
    private static async Task<bool> Verify7Zip()
    {
        if (!Directory.Exists("./7z"))
        {
            Directory.CreateDirectory("./7z");
            return false;
        }

        // All hash fetches start before any local file is hashed, so they run while the disk is
        // read.
        Task<string>[] expectedHashes = new Task<string>[_7z_files.Length];

        for (int i = 0; i < _7z_files.Length; i++)
        {
            expectedHashes[i] = WebFetch($"7z/x64/{_7z_files[i]}.sha512");
        }

        string?[] actualHashes = new string?[_7z_files.Length];
        for (int i = 0; i < _7z_files.Length; i++)
        {
            string path = $"./7z/{_7z_files[i]}";
            if (!File.Exists(path))
            {
                // A null never equals a fetched string, so a missing file fails the check below.
                actualHashes[i] = null;
                continue;
            }

            byte[] bytes = await File.ReadAllBytesAsync(path);
            actualHashes[i] = SHA512.GetSHA512(bytes).ToLower();
        }

        // Stops at the first mismatch; the remaining fetch tasks are left without being awaited.
        for (int i = 0; i < _7z_files.Length; i++)
        {
            string? actual = actualHashes[i];
            string expected = await expectedHashes[i];
            bool result = actual == expected;

            lock (Entrypoint.Logger)
            {
                _logger.Log(
                    "INFO",
                    $"Got Hash: {actual} ( Expected: {expected} ) ( Correct?: {result} )"
                );
            }

            if (!result)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Downloads all 7-Zip files at the same time and folds their separate progress into the outer
    /// bar, between 15 and 40.
    /// </summary>
    private async Task Install7ZipUpdates()
    {
        int fileCount = _7z_files.Length;
        float[] percentagePool = new float[fileCount];
        // Each slot starts at 0.15, so before any progress the average is 0.15 and the bar reads
        // 15 + 25 × 0.15 = 18.75, stored as 18.
        Array.Fill(percentagePool, 0.15f);

        Action updatePercentage = () =>
        {
            float percentage = percentagePool.Sum() / fileCount;

            (byte OuterProgress, byte InnerProgress) newPercentage = status.Percentage;
            newPercentage.OuterProgress = (byte)(15f + 25f * percentage);

            // Uses the same 3-point threshold as the client download, to limit redraws.
            if (newPercentage.OuterProgress - status.Percentage.OuterProgress >= 3)
            {
                status.Percentage = newPercentage;
            }
        };

        Action<int, float> setPercentage = (index, value) =>
        {
            // Progress callbacks arrive from the parallel downloads, so both the write and the
            // summing happen under this lock.
            lock (percentagePool)
            {
                percentagePool[index] = value;
                updatePercentage();
            }
        };

        Task[] tasks = new Task[fileCount];
        for (int i = 0; i < fileCount; i++)
        {
            // Each closure needs its own copy of the index; the loop variable would move on before
            // the callbacks run.
            int index = i; // copy
            string filename = _7z_files[i];

            tasks[i] = DownloadFileTo(
                WebGet($"7z/x64/{filename}"),
                $"./7z/{filename}",
                progress => setPercentage(index, progress)
            );
        }

        // WaitAll blocks a pool thread rather than the caller, and it throws an AggregateException
        // if any download failed.
        await Task.Run(() => Task.WaitAll(tasks));
    }

    private void OutputMessage(string message)
    {
        LoadingScreen.OutputMessage(message, status, style);
    }

    /// <summary>
    /// CURRENT_BUILD keeps whatever type the running build is.
    /// </summary>
    private static bool EmbeddedRuntimeRequested() =>
        _config.DotnetRuntimeType switch
        {
            DotnetRuntimePreference.RUNTIME_DEPENDENT => false,
            DotnetRuntimePreference.EMBEDDED_RUNTIME => true,
            DotnetRuntimePreference.CURRENT_BUILD => Entrypoint.IsEmbeddedRuntime,
            var _ => throw new InvalidOperationException("Invalid enum value!"),
        };

    /// <summary>
    /// Makes up to five attempts to read DOTNET_MAJOR and assumes no change is needed if all of
    /// them fail. Any difference from the running major version, not only a higher one, gives true.
    /// </summary>
    private static async Task<(bool requiresNewRelease, SimpleVersion? requiredRelease)> DotnetVersionCheck(
        LordeRenReleaseBranch branch
    )
    {
        SimpleVersion current = new(Entrypoint.DotnetMajorVersion.Data)
        {
            AllowDifferentLengthComparisons = true,
        };
        SimpleVersion? required = null;
        byte attempts = 0;

        while (required == null && attempts < 5)
        {
            try
            {
                // This is only reached for runtime-dependent builds, so the value is read from the
                // branch's runtime-dependent folder.
                required = SimpleVersion.Parse(await FetchReleaseFile(branch, "DOTNET_MAJOR"));
                required.AllowDifferentLengthComparisons = true;
            }
            catch (Exception e)
            {
                await _logger.LogAsync(
                    "ERROR",
                    $"Failed to retrieve the required .NET version! (Attempt {attempts + 1} of 5) {e}"
                );
            }

            attempts++;
        }

        if (required == null)
        {
            await _logger.LogAsync(
                "WARN",
                "Could not check if a major .NET update is required, assuming it's not."
            );
            return (false, null);
        }

        await _logger.LogAsync("INFO", $"Required major .NET release for the pending update: {required}");
        return (current != required, required);
    }

    /// <summary>
    /// Treats changes smaller than 0.0001 as no change, so float jitter does not trigger progress
    /// callbacks.
    /// </summary>
    private static bool DifferentPercentages(float a, float b)
    {
        return Math.Abs(a - b) >= 0.0001f;
    }

    /// <summary>
    /// Creates or truncates the target file before the response arrives. It then polls Progress
    /// every millisecond, reporting only real changes, and finally copies the fully buffered body
    /// in one go. A failed read is rethrown through Content.
    /// </summary>
    private static async Task DownloadFileTo(
        Task<BufferedResponse> responseTask,
        string path,
        Action<float>? progressCallback = null
    )
    {
        float previousPercentage = 0.0f;
        // The file is created even when the request later fails, which leaves it empty or stale.
        await using FileStream file = File.Open(path, FileMode.Create);
        
        BufferedResponse response = await responseTask;
        while (response.Progress < 1.0f)
        {
            float progress = response.Progress;
            if (DifferentPercentages(progress, previousPercentage))
            {
                progressCallback?.Invoke(progress);
                previousPercentage = progress;
            }

            await Task.Delay(1);
        }

        await response.Content.CopyToAsync(file);
        await file.FlushAsync();
        response.Dispose();
    }

    /// <summary>
    /// Builds agc/, then the branch name passed through LowercaseHyphenConvention, then the
    /// runtime-type folder, then the file name.
    /// </summary>
    private static async Task<BufferedResponse> DownloadReleaseFile(
        LordeRenReleaseBranch branch,
        string filename
    )
    {
        StringBuilder url = new StringBuilder("agc/", 256);
        url.Append(LowercaseHyphenConvention.Instance.Apply(branch.ToString()));
        url.Append(EmbeddedRuntimeRequested() ? "/embedded-runtime/" : "/runtime-dependent/");
        url.Append(filename);

        return await WebGet(url.ToString());
    }

    /// <summary>
    /// The status code is not checked here, so DownloadFileTo writes whatever body comes back. The
    /// hash comparison afterwards is what rejects a bad download.
    /// </summary>
    private static async Task<BufferedResponse> WebGet(string remoteFilename)
    {
        using HttpRequestMessage request = new();
        request.RequestUri = new Uri($"{_base_url}/{remoteFilename}");
        request.Method = HttpMethod.Get;
        return await BufferedRequest.SendAsync(request);
    }

    /// <summary>
    /// Throws on a non-success status, then reads the whole body as text.
    /// </summary>
    private static async Task<string> WebFetch(string remoteFilename)
    {
        using BufferedResponse response = await WebGet(remoteFilename);
        response.Response.EnsureSuccessStatusCode();
        return await new StreamReader(await response.WaitForContent()).ReadToEndAsync();
    }

    /// <summary>
    /// Same as WebFetch, but for a file in the release folder of the branch and runtime type.
    /// </summary>
    private static async Task<string> FetchReleaseFile(
        LordeRenReleaseBranch branch,
        string filename
    )
    {
        using BufferedResponse response = await DownloadReleaseFile(branch, filename);
        response.Response.EnsureSuccessStatusCode();
        return await new StreamReader(await response.WaitForContent()).ReadToEndAsync();
    }

    /// <summary>
    /// The values follow the order of the options shown on the selection screen, because the
    /// selected index is cast directly to this type.
    /// </summary>
    private enum MajorDotnetUpdateResponse : int
    {
        SWITCH_TO_EMBEDDED,
        UPDATE_ANYWAY,
        CANCEL_AND_EXIT,
    }
}

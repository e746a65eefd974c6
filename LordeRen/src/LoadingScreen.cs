/*
 * Shows a console loading screen while updater steps and command initialization run in the
 * background. Start launches Load as a task. In STANDARD style it polls that task from a draw
 * loop, which redraws a centred header, status message and progress bar when the status ID
 * changes, the window resizes or a full redraw is requested. In LEGACY style, OutputMessage prints
 * numbered lines instead. Pause and Unpause signal the draw loop through shared static flags: each
 * sets a request and spins until the loop acknowledges it by changing _paused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using System.Linq;
using LordeRen.Utilities;
using LorroRo.Logging;
using Logger = LorroRo.Logging.Logger;
using LordeRen.Configuration;
using LordeRen.CommandSystem;

namespace LordeRen;

public static class LoadingScreen
{
    #region Properties

    /// <summary>
    /// Guards writes to the pause and unpause request flags; the draw loop reads _pause_requested
    /// and _unpause_requested without taking it.
    /// </summary>
    private static readonly object _pause_request_lock = new();
    /// <summary>
    /// Read only by Unpause, which returns at once for LEGACY.
    /// </summary>
    private static volatile LoadingScreenStyle _current_style = LoadingScreenStyle.LEGACY;
    /// <summary>
    /// Set by RequestFullRedraw and cleared by the draw loop when it clears the screen and redraws
    /// the header.
    /// </summary>
    private static volatile bool _full_redraw_requested = false;
    private static bool _unpause_requested = false;
    private static bool _pause_requested = false;
    /// <summary>
    /// True only while the draw loop is parked in its pause wait; Pause spins until it turns true,
    /// and Unpause spins until it turns false.
    /// </summary>
    private static volatile bool _paused = false;
    private static volatile bool _draw_loop_running = false;

    private static Logger _logger => Entrypoint.Logger;
    private static LordeRenConfig _config => Entrypoint.Config;
    /// <summary>
    /// Computed from the current window height on every read, so a redraw after a resize centres
    /// against the new size.
    /// </summary>
    private static int _vertical_centre => Console.WindowHeight / 2;

    #endregion

    #region Task/Process

    /// <summary>
    /// Returns a task that completes after loading ends and the console is cleared; an exception
    /// from a loading step propagates through it, and the final clear is then skipped.
    /// </summary>
    public static Task Start(LoadingScreenStyle style)
    {
        _paused = false;
        _current_style = style;
        _pause_requested = false;
        _unpause_requested = false;
        _full_redraw_requested = false;
        // Set before the loading starts, so a pause asked for before the first redraw still waits.
        _draw_loop_running = style == LoadingScreenStyle.STANDARD;
        return Task.Run(async () =>
        {
            string header = UserFriendlyStrings.Header;
            LoadingScreenStatus status = new();
            Task update_task = Load(status, style);

            if (style == LoadingScreenStyle.STANDARD)
            {
                // Paired with the decrement once loading ends, failed or not, so error printing is
                // suppressed only while the screen owns the console.
                _ = Interlocked.Increment(ref Entrypoint.SuppressErrorPrinting);
                ShellHelper.Clear(output_buffer: false);
                Console.SetCursorPosition(0, Math.Max(0, _vertical_centre - 2));
                _ = ShellHelper.WriteLineCentre(header, output_buffer: false);
                Console.WriteLine();

                // The loop compares this stored ID with the live one; has_new_status reports a
                // change once and records the new ID, so each status update triggers one redraw.
                Guid previous_status_change_id = status.StateUpdateID;
                Func<bool> has_new_status = () =>
                {
                    Guid new_status_change_id = status.StateUpdateID;
                    if (new_status_change_id != previous_status_change_id)
                    {
                        previous_status_change_id = new_status_change_id;
                        return true;
                    }
                    return false;
                };
                bool is_first_run = true;
                bool screen_resized = false;
                object screen_resized_lock = new();
                using (new ScreenResizeHook(hook: () =>
                {
                    // The flag is locked because the loop reads it and resets it under the same
                    // lock.
                    lock(screen_resized_lock) {
                        screen_resized = true;
                    }
                    
                }))
                {
                    while (!update_task.IsCompleted)
                    {
                        // Parks the loop: setting _paused tells Pause the request landed, then it
                        // polls every 50 ms until Unpause asks to resume. Both request flags are
                        // cleared before _paused drops, so Unpause's wait ends with the loop ready
                        // to run again.
                        if (_pause_requested)
                        {
                            _paused = true;
                            while (!_unpause_requested)
                            {
                                Thread.Sleep(50);
                            }
                            lock(_pause_request_lock)
                            {
                                _unpause_requested = false;
                                _pause_requested = false;
                            }
                            _paused = false;
                        }
                        bool resized;
                        lock(screen_resized_lock) {
                            resized = screen_resized;
                        }
                        // There is nothing to draw unless this is the first pass, the window
                        // resized, a redraw was requested or the status changed. has_new_status is
                        // checked last, so when an earlier condition fires a pending status change
                        // is not consumed, and the next pass may redraw once more.
                        if(!(is_first_run || resized || _full_redraw_requested || has_new_status())) {
                            Thread.Sleep(1);
                            continue;
                        }
                        lock(screen_resized_lock) {
                            if(resized || _full_redraw_requested) {
                                _full_redraw_requested = false;
                                ShellHelper.Clear(output_buffer: false);
                                Console.SetCursorPosition(0, Math.Max(0, _vertical_centre - 2));
                                _ = ShellHelper.WriteLineCentre(header, output_buffer: false);
                                Console.WriteLine();
                                screen_resized = false;
                            }
                            else if (!is_first_run)
                            {
                                // Incremental update: moves up over the message and progress bar
                                // written on the last pass and clears both lines, so the header
                                // stays and only these two lines are rewritten.
                                ShellHelper.CursorUp(1);
                                ShellHelper.ClearLine();
                                ShellHelper.CursorUp(1);
                                ShellHelper.ClearLine();
                            }
                        }
                        _ = ShellHelper.WriteLineCentre(status.Message, output_buffer: false);
                        _ = ShellHelper.WriteLineCentre(
                            text: GetProgressBar(status.Percentage),
                            output_buffer: false
                        );

                        is_first_run = false;
                        Thread.Sleep(1);
                    }
                    // Cleared before awaiting the task, so a Pause call that is spinning or
                    // arrives now returns instead of waiting on a loop that has exited.
                    _draw_loop_running = false;

                    try
                    {
                        await update_task;
                    }
                    finally
                    {
                        _ = Interlocked.Decrement(ref Entrypoint.SuppressErrorPrinting);
                    }
                }
            }
            else
            {
                await update_task;
            }

            ShellHelper.Clear(output_buffer: false);
        });
    }

    private static async Task Load(LoadingScreenStatus status, LoadingScreenStyle style)
    {
        Updater updater = new(status, style);

        // Dependency updates are skipped only in local mode with local dependency updates
        // disabled; client updates run in local mode only when local updates are allowed.
        bool enable_dependency_updates = !_config.UseLocalMode() || !_config.LocalDependencyUpdatesDisabled();
        bool enable_client_updates = !_config.UseLocalMode() || _config.LocalUpdatesAllowed();

        if (enable_dependency_updates)
        {
            // Each updater step gets up to five attempts; if all fail, the last failure is
            // rethrown, ending Load and the loading screen task.
            await RetryOnFail(updater.ValidateArchiveExtractor, 5);
        }
        else
        {
            OutputMessage("Running locally with --disable-local-dependency-updates, skipping 7-Zip updates.", status, style);
        }

        status.LegacyStage = 2;
        if (enable_dependency_updates)
        {
            await RetryOnFail(updater.PatchUpdateScript, 5);
        }
        else
        {
            OutputMessage("Running locally with --disable-local-dependency-updates, skipping patching the update script.", status, style);
        }

        status.LegacyStage = 3;
        if (enable_client_updates)
        {
            await RetryOnFail(updater.UpdateLordeRenClient, 5);
        }
        else
        {
            OutputMessage("Running locally, skipping client updates. (override with --allow-local-updates)", status, style);
        }

        await Task.Run(async () =>
        {
            status.LegacyStage = 4;
            OutputMessage("Loading LordeRen...", status, style);
            await Commands.Initialize();
            // Forces the bar to full before the final message; the 50 ms sleep keeps this task
            // running briefly so the draw loop, which stops once loading completes, can still show
            // it.
            status.Percentage = (100, 100);
            OutputMessage("Loading Complete!", status, style);
            Thread.Sleep(50);
        });
    }

    #endregion

    #region Public Methods

    internal static void RequestFullRedraw()
    {
        _full_redraw_requested = true;
    }

    internal static Task Pause()
    {
        return Task.Run(() =>
        {
            // LEGACY prints plain lines and has no draw loop to pause, and a finished loading
            // screen has none left, so the call returns at once.
            if (_paused || !_draw_loop_running) return;
            lock (_pause_request_lock)
            {
                _pause_requested = true;
            }
            while (!_paused && _draw_loop_running)
            {
                Thread.Sleep(1);
            }
        });
    }

    internal static Task Unpause()
    {
        return Task.Run(() =>
        {
            if (!_paused || _current_style == LoadingScreenStyle.LEGACY) return;
            lock(_pause_request_lock)
            {
                _unpause_requested = true;
            }
            while (_paused)
            {
                Thread.Sleep(1);
            }
        });
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// STANDARD style shows the message through status.Message in the draw loop; LEGACY prints it
    /// here with its stage, e.g. stage 3 gives "[3/4] message".
    /// </summary>
    internal static void OutputMessage(string message, LoadingScreenStatus status, LoadingScreenStyle style)
    {
        status.Message = message;
        _logger.Log("INFO", $"[Updater] {message}");
        if (style == LoadingScreenStyle.LEGACY) Console.WriteLine($"[{status.LegacyStage}/4] {message}");
    }

    /// <summary>
    /// Awaits the task until one attempt succeeds, logging every failure; after max_attempts
    /// failures the last exception is thrown.
    /// </summary>
    private static async Task RetryOnFail(Func<Task> task, byte max_attempts)
    {
        Exception? exception = null;
        while (max_attempts > 0)
        {
            try
            {
                await task();
                return;
            }
            catch (Exception e)
            {
                await _logger.LogAsync("ERROR", e.ToString());
                exception = e;
            }
            max_attempts -= 1;
        }
        throw exception!;
    }

    private static string GetProgressBar((byte OuterProgress, byte InnerProgress) percentage)
    {
        // Windows shows the outer progress value and other platforms the inner one.
        byte progress = Entrypoint.Platform == OSPlatform.Windows ?
            percentage.OuterProgress:
            percentage.InnerProgress;
        const int max_of_inner_progress_bar = 30;
        const int inner_progress_bar_negative_borders = 2;
        const int progress_bar_length = inner_progress_bar_negative_borders + max_of_inner_progress_bar;
        // 32 chars in all: '[' plus 30 inner cells plus ']'.
        Span<char> progress_bar = stackalloc char[progress_bar_length];
        progress_bar.Fill(' ');
        progress_bar[0] = '[';
        // Number of '=' cells, rounded up: for 50, ceil(30 * 0.5) = 15 fills indices 1 to 15 and
        // '>' lands at 16. At 0 the bar is just '[' then '>'; at 100 all 30 cells fill, and the
        // '>' at index 31 is overwritten by the closing ']'.
        int max_progress = (int)float.Ceiling(max_of_inner_progress_bar * (progress / 100f));
        progress_bar[1..(1 + max_progress)].Fill('=');
        progress_bar[1 + max_progress] = '>';
        progress_bar[^1] = ']';
        return progress_bar.ToString();
    }

    #endregion
}

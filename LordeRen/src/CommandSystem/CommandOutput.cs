using System.Text;
using LordeRen.Utilities;

namespace LordeRen.CommandSystem;

/// <summary>
/// The console output of one command run. Owns the loading spinner for that run and keeps the
/// spinner off the lines written, since the spinner draws at the cursor.
/// </summary>
public sealed class CommandOutput : IAsyncDisposable
{
    public enum AutoFlush
    {
        /// <summary>
        /// Each line reaches the console as soon as it is written.
        /// </summary>
        ALWAYS,
        /// <summary>
        /// Lines are held until ForceFlush or the end of the command.
        /// </summary>
        NEVER
    }

    public AutoFlush AutoFlushConfiguration { get; set; } = AutoFlush.ALWAYS;

    private readonly StringBuilder _pending = new();
    private bool _spinner_started = false;
    private bool _spinner_visible = false;

    public async Task WriteLine(string line = "")
    {
        _pending.AppendLine(line);

        if (AutoFlushConfiguration == AutoFlush.ALWAYS)
        {
            await ForceFlush(false);
        }
    }

    public Task UseLoadingSpinner()
    {
        // A spinner drawn into a pipe or a file is only noise between the lines.
        if (_spinner_visible || Console.IsOutputRedirected) return Task.CompletedTask;

        // The spinner thread is started once per run; later uses only show it again.
        if (_spinner_started)
        {
            LoadingSpinner.ShowAndResume();
        }
        else
        {
            LoadingSpinner.Start();
        }

        _spinner_started = true;
        _spinner_visible = true;
        return Task.CompletedTask;
    }

    public Task HideLoadingSpinner()
    {
        if (_spinner_visible)
        {
            LoadingSpinner.PauseAndHide();
            _spinner_visible = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the held lines. Written text takes the spinner's place, since the spinner draws at
    /// the cursor: it is hidden first and shown again only by UseLoadingSpinner, so a prompt after
    /// the text is left alone. hide_spinner hides it even when nothing is held, for commands that
    /// take over the console next (clear, selection screens).
    /// </summary>
    public async Task ForceFlush(bool hide_spinner)
    {
        if (_pending.Length > 0 || hide_spinner)
        {
            await HideLoadingSpinner();
        }

        if (_pending.Length > 0)
        {
            Console.Write(_pending.ToString());
            _pending.Clear();
            await Console.Out.FlushAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ForceFlush(true);

        if (_spinner_started)
        {
            LoadingSpinner.Stop();
            _spinner_started = false;
        }
    }
}

using System.Diagnostics.CodeAnalysis;
using LordeRen.CommandSystem;

namespace LordeRen.Utilities
{
    /// <summary>
    /// Console drawing and input for the shell. With input redirected (a pipe), keys and lines are
    /// both read as lines from standard input, so the shell can be scripted; the end of that input
    /// ends the program.
    /// </summary>
    public static class ShellHelper
    {
        /// <summary>
        /// The ANSI Control Sequence Introducer.
        /// </summary>
        private const string CSI = "\u001b[";

        /// <summary>
        /// Characters that take Shift on a US keyboard layout.
        /// </summary>
        private const string _shifted_symbols = "~!@#$%^&*()_+{}|:\"<>?";

        /// <summary>
        /// Clears the console and puts the cursor at the top left. Automatic clears are skipped with
        /// --no-clear; the clear command (force) and Ctrl+L (autoWrite, as its line builder writes
        /// the prompt back at once) were asked for by the user, so they always run.
        /// </summary>
        /// <param name="output_buffer">Also drops the scrollback, not only the visible window.</param>
        /// <param name="soft">Only blanks the window, leaving the cursor and scrollback alone.</param>
        public static void Clear(bool force = false, bool output_buffer = true, bool soft = false, bool autoWrite = false)
        {
            // Read from the command line, as a fatal error may come before the config is loaded.
            if (!force && !autoWrite && Entrypoint.CLIOptions is { DisableScreenClearing: true })
                return;

            if (soft)
            {
                Console.Write(CSI + "2J");
                return;
            }

            Console.Write(CSI + "H" + CSI + "2J" + (output_buffer ? CSI + "3J" : string.Empty));
        }

        public static void ClearFromCursor()
        {
            Console.Write(CSI + "0J");
        }

        public static void ClearLine()
        {
            Console.Write("\r" + CSI + "2K");
        }

        public static void CursorUp(int lines)
        {
            if (lines > 0)
                Console.Write($"{CSI}{lines}A");
        }

        /// <summary>
        /// A positive count scrolls the text up (new lines at the bottom), a negative one down.
        /// </summary>
        public static void ScrollLines(int lines)
        {
            if (lines > 0)
                Console.Write($"{CSI}{lines}S");
            else if (lines < 0)
                Console.Write($"{CSI}{-lines}T");
        }

        /// <summary>
        /// Erases the given number of characters left of the cursor, on the cursor's row only.
        /// </summary>
        public static void RemoveCharacters(int count)
        {
            if (count <= 0)
                return;

            string back = new('\b', count);
            Console.Write(back + new string(' ', count) + back);
        }

        /// <summary>
        /// Writes the text centred on its own line and returns the line as written.
        /// </summary>
        /// <param name="output_buffer">Centres in the console's buffer width rather than its window.</param>
        public static string WriteLineCentre(string text, bool output_buffer = true)
        {
            int width = output_buffer ? Console.BufferWidth : Console.WindowWidth;
            string line = new string(' ', Math.Max(0, (width - text.Length) / 2)) + text;
            Console.WriteLine(line);
            return line;
        }

        /// <summary>
        /// Piped, a key is the first character of a line, and an empty line is Enter.
        /// </summary>
        public static ConsoleKeyInfo ReadKey(bool intercept = false)
        {
            if (!Console.IsInputRedirected)
                return Console.ReadKey(intercept);

            string line = ReadInputLine();
            if (line.Length == 0)
                return new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false);

            char key_char = line[0];
            // ConsoleKey numbers letters and digits by their upper-case character code.
            return new ConsoleKeyInfo(key_char, (ConsoleKey)char.ToUpperInvariant(key_char), key_char.KeyRequiresShift(), false, false);
        }

        /// <summary>
        /// Piped, any line counts as a key, and the end of input simply returns, so a fatal error
        /// screen still exits with its own code.
        /// </summary>
        public static Task WaitForAnyKeypress()
        {
            return Task.Run(() =>
            {
                if (Console.IsInputRedirected)
                    _ = Console.In.ReadLine();
                else
                    _ = Console.ReadKey(true);
            });
        }

        /// <summary>
        /// Reads one shell command, with the macros (history, line editing, completion) active.
        /// Each non-empty line goes to the front of the history.
        /// </summary>
        public static string ReadLine(string prompt, ShellType shell)
        {
            if (Console.IsInputRedirected)
            {
                Console.Write(prompt);
                return ReadInputLine(echo: true);
            }

            using ConsoleInputBuilder builder = new(prompt) { ShellEnvironment = shell };
            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);
                builder.CurrentKeyAttempt = key;

                if (key.Key == ConsoleKey.Enter)
                    break;

                if (ShellMacros.InvokeMacroIfExist(key, out bool void_anyway, builder) || void_anyway)
                    continue;

                if (!char.IsControl(key.KeyChar))
                    builder.TypeKey(key.KeyChar);
            }

            // The line may wrap, so the new line starts after its end rather than at the cursor.
            builder.CursorPosition = builder.Length;
            Console.WriteLine();

            string line = builder.ToString();
            if (line.Length > 0)
                ShellMacros.History.PushFront(line);

            return line;
        }

        public static bool KeyRequiresShift(this char c)
        {
            return char.IsUpper(c) || _shifted_symbols.Contains(c);
        }

        /// <summary>
        /// Reads a line of piped input; the end of input shuts the program down cleanly.
        /// </summary>
        /// <param name="echo">Writes the line out, so a piped session reads like a typed one.</param>
        internal static string ReadInputLine(bool echo = false)
        {
            string? line = Console.In.ReadLine();
            if (line is null)
                EndOfInput();

            if (echo)
                Console.WriteLine(line);
            return line;
        }

        [DoesNotReturn]
        private static void EndOfInput()
        {
            Console.WriteLine();
            LoggingHelper.Log("INFO", "End of input reached, shutting down...");
            LordeRenShell.RequestExit();
            Environment.Exit(0);
        }
    }
}

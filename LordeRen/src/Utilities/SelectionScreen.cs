using System.Text;

namespace LordeRen.Utilities
{
    /// <summary>
    /// A full-screen choice between a few options, made with the arrow keys and Enter.
    /// </summary>
    public static class SelectionScreen
    {
        public sealed class Settings
        {
            public string? Title { get; set; } = null;
            /// <summary>
            /// Wraps the text at word boundaries to fit the window.
            /// </summary>
            public bool TextWrapping { get; set; } = false;
        }

        /// <summary>
        /// Returns the zero-based index of the chosen option. Piped, the options are printed with
        /// their numbers and a line holding one (1-based) picks it.
        /// </summary>
        public static int Show(string text, Action<Settings> configure, params string[] options)
        {
            Settings settings = new();
            configure(settings);

            ShellHelper.Clear();
            if (settings.Title is not null)
            {
                ShellStyle.Use(s => s.Bold);
                Console.WriteLine(settings.Title);
                ShellStyle.Reset();
                Console.WriteLine();
            }

            Console.WriteLine(settings.TextWrapping ? Wrap(text, Console.WindowWidth) : text);
            Console.WriteLine();

            if (Console.IsInputRedirected)
                return ReadChoiceLine(options);

            Console.WriteLine("Use the arrow keys to choose, then press Enter.");
            int selected = 0;
            bool first_draw = true;
            while (true)
            {
                // Redrawn in place by moving up over the options, so no clear is needed.
                if (!first_draw)
                    ShellHelper.CursorUp(options.Length);
                for (int i = 0; i < options.Length; i++)
                {
                    ShellHelper.ClearLine();
                    if (i == selected)
                    {
                        ShellStyle.Use(s => s.Bold);
                        Console.WriteLine($"> {options[i]}");
                        ShellStyle.Reset();
                    }
                    else
                    {
                        Console.WriteLine($"  {options[i]}");
                    }
                }
                first_draw = false;

                switch (ShellHelper.ReadKey(true).Key)
                {
                    case ConsoleKey.UpArrow:
                        selected = Math.Max(0, selected - 1);
                        break;
                    case ConsoleKey.DownArrow:
                        selected = Math.Min(options.Length - 1, selected + 1);
                        break;
                    case ConsoleKey.Enter:
                        Console.WriteLine();
                        return selected;
                }
            }
        }

        private static int ReadChoiceLine(string[] options)
        {
            for (int i = 0; i < options.Length; i++)
            {
                Console.WriteLine($"{i + 1}) {options[i]}");
            }

            while (true)
            {
                Console.Write($"Choose an option (1-{options.Length}): ");
                string line = ShellHelper.ReadInputLine(echo: true);

                if (int.TryParse(line.Trim(), out int number) && number >= 1 && number <= options.Length)
                    return number - 1;

                Console.WriteLine("Not an option, try again.");
            }
        }

        /// <summary>
        /// Reflows each paragraph (text between blank lines) to the width, breaking at spaces.
        /// </summary>
        private static string Wrap(string text, int width)
        {
            // A window too narrow to wrap sensibly is left to the console.
            if (width < 20)
                return text;

            StringBuilder wrapped = new();
            foreach (string paragraph in text.ReplaceLineEndings("\n").Split("\n\n"))
            {
                int line_length = 0;
                foreach (string word in paragraph.Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line_length > 0 && line_length + 1 + word.Length >= width)
                    {
                        wrapped.Append('\n');
                        line_length = 0;
                    }
                    else if (line_length > 0)
                    {
                        wrapped.Append(' ');
                        line_length++;
                    }

                    wrapped.Append(word);
                    line_length += word.Length;
                }

                wrapped.Append("\n\n");
            }

            return wrapped.ToString().TrimEnd('\n');
        }
    }
}

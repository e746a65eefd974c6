/*
 * Edits one line of console input in place. The text lives in a StringBuilder with a logical
 * cursor index, and each edit is mapped to a window row and column measured from an anchor, the
 * cell just after the prompt. The CursorPosition setter does that mapping, wrapping at the window
 * width and scrolling through SmartVerticalCursorSet, which shifts the anchor row by the scrolled
 * amount. SyncWholeText rewrites the text from the anchor after edits in the middle of the line. A
 * resize hook registered in the constructor redraws prompt and text, and Dispose unregisters it.
 */
using LordeRen.CommandSystem;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Text;

namespace LordeRen.Utilities
{
    public sealed class ConsoleInputBuilder : IDisposable
    {
        // Command history viewing
        public int? HistoryViewPointer { get; set; } = null;
        public string? InProgressCommand { get; set; } = null;
        public ConsoleKeyInfo? CurrentKeyAttempt { get; set; } = null;
        public AutoComplete? CurrentAutoComplete { get; set; } = null;
        public ShellType? ShellEnvironment { get; init; } = null;
        public bool ForceNoScreenClearing { get; init; } = false;

        // Prompt stuff
        public string Prompt { get; }
        private int _cursor_position = 0;
        private int _cursor_position_vertical = 0;
        private int _cursor_position_horizontal = 0;
        /// <summary>
        /// The anchor is the window row and column of the first input character, just after the
        /// prompt. Scrolling changes the row, and every physical cursor position is computed from
        /// this pair.
        /// </summary>
        private int _initial_cursor_row;
        private int _initial_cursor_column;
        private ScreenResizeHook? _resize_hook;
        public bool CursorIsAtStart
        {
            get { return CursorPosition == 0; }
        }
        public bool CursorIsAtEnd
        {
            get { return CursorPosition == Length; }
        }

        // Builder data and concurrency
        private StringBuilder _builder = new StringBuilder();
        /// <summary>
        /// Guards the builder and all cursor fields. A C# lock is reentrant, so locked members that
        /// call each other on the same thread do not block.
        /// </summary>
        private object _state_lock = new object();
        public int Length
        {
            get
            {
                lock (_state_lock)
                {
                    return _builder.Length;
                }
            }
        }


        public int CursorPosition
        {
            get { return _cursor_position; }
            set
            {
                // The valid range is 0 to Length inclusive, where Length means just past the last
                // character.
                if (value < 0 || value > Length)
                {
                    throw new ArgumentException("Cursor position out of range for the current builder!");
                }

                int console_width = Console.WindowWidth;
                int cursor_position = value + _initial_cursor_column;
                lock (_state_lock)
                {
                    _cursor_position = value;
                    // Position still fits on the prompt's own row, so no wrapping is needed; that
                    // row is scrolled back into view if it has gone above the window.
                    if (cursor_position < console_width)
                    {
                        _cursor_position_horizontal = cursor_position;
                        SmartVerticalCursorSet(_initial_cursor_row);
                        SyncCursor();
                        return;
                    }
                    (int vertical_offset, int new_horizontal_pos) = Math.DivRem(cursor_position, console_width);
                    _cursor_position_horizontal = new_horizontal_pos;
                    SmartVerticalCursorSet(vertical_offset + _initial_cursor_row);
                    SyncCursor();
                }
            }
        }

        /// <summary>
        /// Puts the physical cursor on the given row. When that row lies outside the window it
        /// scrolls, and it moves the anchor row by the scrolled count so that rows computed later
        /// stay aligned with the text.
        /// </summary>
        private void SmartVerticalCursorSet(int line)
        {
            int last_row = Console.WindowHeight - 1;
            lock (_state_lock)
            {
                // Negative row means text above the visible window; scrolling it down into view
                // moves the anchor row down by the same count, so later offsets stay consistent.
                if (line < 0)
                {
                    ShellHelper.ScrollLines(line);
                    _initial_cursor_row -= line;
                }
                else if (line > last_row)
                {
                    int new_line = line - last_row;
                    ShellHelper.ScrollLines(new_line);
                    _initial_cursor_row -= new_line;
                }
                // After any scroll the target row is inside the window, and the clamp keeps the
                // stored row within 0 to last_row.
                _cursor_position_vertical = Math.Clamp(line, 0, last_row);
            }
        }

        /// <summary>
        /// Pushes the computed column and row to the real console cursor. Every CursorPosition
        /// change ends here.
        /// </summary>
        private void SyncCursor()
        {
            lock (_state_lock)
            {
                Console.SetCursorPosition(_cursor_position_horizontal, _cursor_position_vertical);
            }
        }

        /// <summary>
        /// Rewrites the whole buffer from the anchor and restores the cursor index. It does not
        /// blank cells past the new end, so callers that shorten the text overwrite the stale cell
        /// themselves.
        /// </summary>
        private void SyncWholeText()
        {
            lock (_state_lock)
            {
                int original_position = CursorPosition;
                CursorPosition = 0;
                int current_row = Console.CursorTop;
                Console.Write(_builder.ToString());

                // Calculate the distance from the bottom row
                int distance_from_bottom = Console.WindowHeight - current_row;

                // Calculate the offset based on the current text width and prompt length
                int rows_spanned = (int)Math.Ceiling((Prompt.Length + Length) / (double)(Console.WindowWidth - 1));
                // When the text ran past the bottom row, the console scrolled, so the anchor moves
                // up by the overflow. For example, prompt 10 plus text 150 at width 81 gives
                // ceil(160/80) = 2 rows; starting on row 24 of 25 leaves distance 1, so the anchor
                // moves up 1.
                if (rows_spanned > distance_from_bottom)
                {
                    _initial_cursor_row -= rows_spanned - distance_from_bottom;
                }

                // Setting 0 first re-derives the physical position from the corrected anchor row
                // before the original index is restored.
                CursorPosition = 0;
                CursorPosition = original_position;
            }
        }

        /// <summary>
        /// Erases the drawn input from the screen, working backwards from its end to the anchor.
        /// The builder is left unchanged and the cursor index ends at 0.
        /// </summary>
        private void ClearInput()
        {
            lock (_state_lock)
            {
                CursorPosition = Length;
                (int current_cursor_horizontal, int current_cursor_vertical) = Console.GetCursorPosition();
                while (current_cursor_horizontal != _initial_cursor_column || current_cursor_vertical != _initial_cursor_row)
                {
                    // On the anchor row, only the cells after the prompt are erased. On a lower
                    // row, everything left of the cursor is erased and the cursor jumps to the
                    // last column of the row above.
                    if (current_cursor_vertical == _initial_cursor_row)
                    {
                        ShellHelper.RemoveCharacters(current_cursor_horizontal - _initial_cursor_column);
                    }
                    else
                    {
                        ShellHelper.RemoveCharacters(current_cursor_horizontal);
                        Console.SetCursorPosition(Console.WindowWidth - 1, current_cursor_vertical - 1);
                    }
                    (current_cursor_horizontal, current_cursor_vertical) = Console.GetCursorPosition();
                }
                CursorPosition = 0;
            }
        }

        /// <summary>
        /// Writes the prompt and anchors the input at the console cursor position that follows it.
        /// </summary>
        public ConsoleInputBuilder(string prompt = "")
        {
            Prompt = prompt;
            Console.Write(Prompt);
            _cursor_position_vertical = Console.CursorTop;
            _cursor_position_horizontal = Console.CursorLeft;
            _initial_cursor_row = Console.CursorTop;
            _initial_cursor_column = Console.CursorLeft;

            // Screen resize handling
            _resize_hook = new ScreenResizeHook(
                () =>
                {
                    lock (_state_lock)
                    {
                        int input_length = Length;
                        int prompt_length = Prompt.Length;
                        int new_console_width = Console.WindowWidth;

                        // Optimization for when we're on the last row of the console and we're not over the edge
                        if (input_length + prompt_length < new_console_width && _cursor_position_vertical == Console.CursorTop)
                        {
                            return;
                        }

                        // The logical index survives the redraw and is restored once the new
                        // anchor is known.
                        int temp_cursor_position = CursorPosition;
                        (int cursor_left, int cursor_top) = Console.GetCursorPosition();

                        // Handle the no-clear resize
                        if (ForceNoScreenClearing || !Entrypoint.Config.IsAutoScreenClearingAllowed())
                        {
                            Entrypoint.Logger.Log("info", "`ConsoleInputBuilder` Notified of console window resize.");
                            int characters_after_cursor = input_length - temp_cursor_position;
                            // Counts the rows from the cursor to the end of the text so the resize
                            // notice is written below the input. For example, 100 characters after
                            // the cursor at width 80 gives 1 + 1 = 2 rows.
                            int num_lines_under_cursor = 1 + (int)Math.Floor((double)characters_after_cursor / new_console_width);
                            SmartVerticalCursorSet(cursor_top + num_lines_under_cursor);
                            Console.CursorLeft = 0;
                            Console.Write("\n\n--- Console Window Resized ---\n\n");
                        }

                        // Handle the full clear
                        else
                        {
                            Entrypoint.Logger.Log("info", "`ConsoleInputBuilder` Notified of console window resize, clearing console...");
                            ShellHelper.Clear(soft: true);
                            Console.SetCursorPosition(0, 0);
                        }
                        // Both branches reprint the prompt and take the new cursor position as the
                        // anchor, then rewrite the text after it.
                        Console.Write(Prompt);
                        (cursor_left, cursor_top) = Console.GetCursorPosition();
                        _cursor_position_vertical = cursor_top;
                        _initial_cursor_row = cursor_top;
                        _cursor_position_horizontal = cursor_left;
                        _initial_cursor_column = cursor_left;
                        SyncWholeText();
                        CursorPosition = temp_cursor_position;
                        return;
                    }
                },
                priority: 0
            );
        }

        /// <summary>
        /// Only unregisters the resize hook. Text already written stays on screen.
        /// </summary>
        public void Dispose()
        {
            if (_resize_hook is not null)
            {
                _resize_hook.Dispose();
            }
        }

        /// <summary>
        /// Erases the old text first, while the builder still holds its length, then draws the
        /// replacement. The cursor goes to cursor_position, or to the end when that is null.
        /// </summary>
        public void OverwriteInput(string str, int? cursor_position = null)
        {
            lock (_state_lock)
            {
                ClearInput();
                _builder = new StringBuilder(str);

                SyncWholeText();
                CursorPosition = cursor_position ?? Length;
            }
        }

        public void TypeKey(char key)
        {
            lock (_state_lock)
            {
                // Checked before the insert, since the insert itself increases Length.
                bool end = CursorIsAtEnd;
                _builder.Insert(CursorPosition, key);
                // The text changed, so any pending autocomplete state is dropped.
                CurrentAutoComplete = null;

                // At the end, echoing the key is enough. The setter then recomputes the physical
                // position, which covers wrapping onto the next row.
                if (end)
                {
                    Console.Write(key);
                    CursorPosition++;
                }
                else
                {
                    // In the middle, every character after the insert point shifts right, so the
                    // whole text is redrawn.
                    CursorPosition++;
                    SyncWholeText();
                }
            }
        }

        public void TryBackspace()
        {
            lock (_state_lock)
            {
                // Don't do anything if the cursor is at the beginning.
                if (CursorPosition - 1 < 0)
                {
                    return;
                }

                // Simple removal when the cursor is at the end of the builder.
                if (CursorIsAtEnd)
                {
                    _builder.Remove(CursorPosition - 1, 1);
                    ShellHelper.RemoveCharacters(1);
                    CursorPosition--;
                }

                // More creative removal when the cursor isn't at the end.
                else
                {
                    // Example: "abcd" with cursor 2 becomes "acd". The redraw leaves the old 'd'
                    // drawn at index 3, the space blanks it, and the cursor returns to index 1.
                    int resume_cursor = CursorPosition;
                    _builder.Remove(CursorPosition - 1, 1);
                    SyncWholeText();
                    CursorPosition = Length;
                    Console.Write(" ");
                    CursorPosition = resume_cursor - 1;
                }
            }
        }

        public void MoveCursor(int amount)
        {
            lock (_state_lock)
            {
                int final_position = CursorPosition + amount;
                // Checked here so an out-of-range move throws InvalidOperationException and never
                // reaches the setter's ArgumentException.
                if (final_position < 0 || final_position > Length)
                {
                    throw new InvalidOperationException("Cursor out of bounds!");
                }
                CursorPosition = final_position;
            }
        }

        /// <summary>
        /// Takes the console cursor's current position as the new anchor and redraws the text from
        /// there.
        /// </summary>
        public void ForceCalibrate()
        {
            lock (_state_lock)
            {
                (_cursor_position_horizontal, _cursor_position_vertical) = Console.GetCursorPosition();
                _initial_cursor_row = _cursor_position_vertical;
                _initial_cursor_column = _cursor_position_horizontal;
                SyncWholeText();
                return;
            }
        }

        /// <summary>
        /// Sets the anchor row to the window's top row, reprints the prompt at the current console
        /// cursor and redraws the text. The anchor column is kept as it was.
        /// </summary>
        public void HandleConsoleClear()
        {
            lock (_state_lock)
            {
                _initial_cursor_row = 0;
                Console.Write(Prompt);
                SyncWholeText();
            }
        }

        public override string ToString()
        {
            lock (_state_lock)
            {
                return _builder.ToString();
            }
        }

        /// <summary>
        /// Indexes the buffered text, not the screen. An index outside 0 to Length-1 makes the
        /// StringBuilder indexer throw.
        /// </summary>
        public char this[int index]
        {
            get
            {
                lock (_state_lock)
                {
                    return _builder[index];
                }
            }
        }
    }
}

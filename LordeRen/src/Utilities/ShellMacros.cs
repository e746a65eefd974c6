/*
 * Binds key presses to line-editing actions for the console shell: clearing the screen, backspace,
 * moving by character or word, recalling history with the arrow keys, and tab completion.
 * InvokeMacroIfExist is the entry point. It selects macros by trigger key, runs the one whose
 * modifiers match exactly, and reports whether it ran; void_anyway tells the caller to drop a
 * shifted key that has no macro of its own. History is a static ring buffer of 300 entries shared
 * by the Up and Down macros, which read it and write edits back into it. Macros marked LineOnly
 * need a ConsoleInputBuilder to act on; the Ctrl+L macro can run without one.
 */
using LordeRen.CommandSystem;
using LordeRen.Configuration;
using CircularBuffer;

namespace LordeRen.Utilities
{
    public static class ShellMacros
    {
        /// <summary>
        /// Index 0 is the first entry Up recalls, and each further Up press moves to a higher
        /// index.
        /// </summary>
        public static CircularBuffer<string> History = new(300);
        private static LorroRo.Logging.Logger _logger => Entrypoint.Logger;
        /// <summary>
        /// Each Trigger and Modifiers pair must be unique, because the exact-match lookup uses
        /// SingleOrDefault, which throws when two entries match.
        /// </summary>
        private static readonly Macro[] _macros =
        [
            new Macro(
                LineOnly: false,
                Modifiers: ConsoleModifiers.Control,
                Trigger: ConsoleKey.L,
                Action: delegate(ConsoleInputBuilder? builder)
                {
                    if (!LordeRenShell.IsAuthenticated) return;
                    ShellHelper.Clear(autoWrite: true);
                    // This macro is not LineOnly, so builder may be null; the builder is told
                    // about the clear only when a line is being edited.
                    builder?.HandleConsoleClear();
                }
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.None,
                Trigger: ConsoleKey.Backspace,
                Action: builder =>
                {
                    if (builder.CursorPosition <= 0) return;
                    builder.TryBackspace();
                    // Dropping the completion state makes the next Tab build a fresh AutoComplete
                    // from the edited text.
                    if (builder.CursorIsAtEnd)
                        builder.CurrentAutoComplete = null;
                }
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.None,
                Trigger: ConsoleKey.LeftArrow,
                Action: static builder =>
                {
                    // An InvalidOperationException from MoveCursor is swallowed, so the key press
                    // has no further effect.
                    try
                    {
                        builder.MoveCursor(-1);
                    }
                    catch (InvalidOperationException)
                    {
                        // Ignore exception
                    }
                }
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.None,
                Trigger: ConsoleKey.RightArrow,
                Action: static builder =>
                {
                    try
                    {
                        builder.MoveCursor(1);
                    }
                    catch (InvalidOperationException)
                    {
                        // Ignore exception
                    }
                }
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.Control,
                Trigger: ConsoleKey.LeftArrow,
                Action: static builder => NavigateOneWord(builder, direction: WordNavDirection.BACKWARDS)
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.Control,
                Trigger: ConsoleKey.RightArrow,
                Action: static builder => NavigateOneWord(builder, direction: WordNavDirection.FORWARDS)
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.None,
                Trigger: ConsoleKey.UpArrow,
                Action: static builder =>
                {
                    // On the first Up press the partly typed line is stashed in InProgressCommand
                    // and browsing starts at index 0; with empty history nothing happens.
                    if (builder.HistoryViewPointer == null)
                    {
                        if (History.Size < 1) return;
                        if (builder.Length > 0) builder.InProgressCommand = builder.ToString();
                        builder.HistoryViewPointer = 0;
                    }
                    else
                    {
                        // Stops at the last index: with Size 3, pointer 1 moves to 2, while
                        // pointer 2 returns because 4 > 3.
                        if ((builder.HistoryViewPointer + 2) > History.Size) return;
                        // Edits made to a recalled entry are written back into History before
                        // moving away from it.
                        if (builder.ToString() != History[builder.HistoryViewPointer.Value])
                            History[builder.HistoryViewPointer.Value] = builder.ToString();
                        builder.HistoryViewPointer++;
                    }

                    builder.OverwriteInput(History[builder.HistoryViewPointer.Value]);
                }
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.None,
                Trigger: ConsoleKey.DownArrow,
                Action: static builder =>
                {
                    if (builder.HistoryViewPointer == null) return;
                    if (builder.ToString() != History[builder.HistoryViewPointer.Value])
                        History[builder.HistoryViewPointer.Value] = builder.ToString();
                    // Above index 0 the pointer steps back one entry; at index 0 the stashed line
                    // (or empty text) is restored and browsing ends.
                    if (builder.HistoryViewPointer > 0)
                    {
                        builder.HistoryViewPointer--;
                        builder.OverwriteInput(History[builder.HistoryViewPointer.Value]);
                    }
                    else
                    {
                        builder.OverwriteInput(builder.InProgressCommand ?? string.Empty);
                        builder.InProgressCommand = null;
                        builder.HistoryViewPointer = null;
                    }
                }
            ),
            new(
                LineOnly: true,
                Modifiers: ConsoleModifiers.None,
                Trigger: ConsoleKey.Tab,
                Action: static builder =>
                {
                    // Completion needs an authenticated shell, a shell environment, a Tab as the
                    // builder's current key, and non-empty input.
                    if (!LordeRenShell.IsAuthenticated) return;
                    if (builder.ShellEnvironment is null ||
                        builder.CurrentKeyAttempt?.Key != ConsoleKey.Tab) return;
                    if (String.IsNullOrEmpty(builder.ToString())) return;
                    // The AutoComplete is reused across repeated Tab presses so GetNext cycles
                    // through candidates, and the cursor then goes to the end of the inserted
                    // text.
                    builder.CurrentAutoComplete ??= new AutoComplete(builder.ToString(),
                        builder.ShellEnvironment.Value);
                    if (builder.CurrentAutoComplete.Empty()) return;
                    var new_input = builder.CurrentAutoComplete.GetNext() ?? string.Empty;
                    builder.OverwriteInput(new_input, new_input.Length);
                }
            )
        ];

        public static bool InvokeMacroIfExist(ConsoleKeyInfo key, out bool void_anyway,
            ConsoleInputBuilder? builder = null)
        {
            // Covers every modifier combination that includes Shift.
            static bool ContainsShift(ConsoleModifiers m)
                => m is ConsoleModifiers.Shift
                    or (ConsoleModifiers.Shift | ConsoleModifiers.Alt)
                    or (ConsoleModifiers.Shift | ConsoleModifiers.Control)
                    or (ConsoleModifiers.Shift | ConsoleModifiers.Control | ConsoleModifiers.Alt);

            // For a character that itself needs Shift to type, plain Shift is expected, so only
            // Shift combined with Alt or Control counts.
            static bool SuppressionShiftHackApplies(ConsoleKeyInfo key_info)
            {
                if (key_info.KeyChar.KeyRequiresShift())
                    return key_info.Modifiers is (ConsoleModifiers.Shift | ConsoleModifiers.Alt)
                        or (ConsoleModifiers.Shift | ConsoleModifiers.Control)
                        or (ConsoleModifiers.Shift | ConsoleModifiers.Control | ConsoleModifiers.Alt);
                return ContainsShift(key_info.Modifiers);
            }

            void_anyway = false;
            List<Macro> possible_matches = _macros.Where(macro => macro.Trigger == key.Key).ToList();
            Macro? exact_match = possible_matches.SingleOrDefault(macro => macro.Modifiers == key.Modifiers);

            bool any_shift_hack_macros = possible_matches.Any(macro => ContainsShift(macro.Modifiers));
            // Example: Ctrl+Shift+L finds the Ctrl+L macro by key, has no exact match, and no
            // Tab/L macro uses Shift, so the key is flagged for the caller to discard.
            if (possible_matches.Count > 0 && exact_match is null && !any_shift_hack_macros &&
                SuppressionShiftHackApplies(key))
                void_anyway = true;

            // LineOnly macros run only when a builder is supplied; the return value is true
            // exactly when a macro ran.
            bool required_builder_exists = exact_match is not null && (!exact_match.LineOnly || builder is not null);
            if (required_builder_exists)
            {
                _logger.Log("INFO", $"Executing macro: [ {exact_match!.Modifiers} + {exact_match.Trigger} ]");
                exact_match.Action(builder!);
            }

            return required_builder_exists;
        }

        /// <summary>
        /// Moves the cursor to the first non-letter-or-digit position that follows at least one
        /// letter or digit in the chosen direction. Forward in "ab cd" from 0: 'a' and 'b' set the
        /// flag, then ' ' at 2 stops with cursor 2. Backward from 5 reads 'd', 'c', then ' ' at 3
        /// stops with cursor 3.
        /// </summary>
        private static void NavigateOneWord(ConsoleInputBuilder builder, WordNavDirection direction)
        {
            var did_skip_letters = false;
            var direction_step = direction is WordNavDirection.BACKWARDS ? -1 : 1;

            // i runs from 0 to Length inclusive. The line's edge in the direction of travel
            // (Length forwards, 0 backwards) is read as a space.
            for (var i = builder.CursorPosition;
                 i >= 0 && i <= builder.Length;
                 i += direction_step)
            {
                // Going backwards, the character that matters is the one just left of position i.
                var is_current_character_symbol =
                    !char.IsLetterOrDigit(i == (direction is WordNavDirection.BACKWARDS ? 0 : builder.Length) ? ' ' :
                        (direction is WordNavDirection.BACKWARDS ? builder[int.Max(i - 1, 0)] : builder[i]));

                if (is_current_character_symbol && did_skip_letters)
                {
                    builder.CursorPosition = i;
                    return;
                }

                // The flag reflects only the character just examined, so leading symbols are
                // passed over before a word starts.
                did_skip_letters = !is_current_character_symbol;
            }

            // Reached when the scan leaves the line, for example moving forward from the end, so
            // the cursor lands on the line's edge.
            builder.CursorPosition = direction is WordNavDirection.BACKWARDS ? 0 : builder.Length;
        }

        private record Macro(bool LineOnly, ConsoleModifiers Modifiers, ConsoleKey Trigger,
            Action<ConsoleInputBuilder> Action);

        private enum WordNavDirection : byte
        {
            FORWARDS = 0,
            BACKWARDS = 1
        }
    }
}

/*
 * Holds one console input line as editable text with a cursor index, plus shell state such as
 * history position and autocomplete. TypeKey, Append and TryBackspace move the cursor along with
 * the text, while OverwriteLine replaces the whole line.
 */
using System;
using System.Text;
using LordeRen.CommandSystem;

namespace LordeRen.Utilities
{
    public sealed class ConsoleLineBuilder
    {
        private StringBuilder _builder = new ();

        public int? HistoryViewPointer { get; set; } = null;
        public string? InProgressCommand { get; set; } = null;
        public ConsoleKeyInfo? CurrentKeyAttempt { get; set; } = null;
        public AutoComplete? CurrentAutoComplete { get; set; } = null;
        public ShellType? ShellEnvironment { get; init; } = null;

        public int CursorPosition { get; private set; } = 0;
        /// <summary>
        /// On "abc", a cursor of 3 counts as at the end.
        /// </summary>
        public bool CursorIsAtEnd { get => CursorPosition == Length; }

        public void OverwriteLine(string str, int? cursor_position = null)
        {
            _builder = new StringBuilder(str);

            if (cursor_position.HasValue)
            {
                CursorPosition = cursor_position.Value;
            }
            else
            {
                // Without a given position the cursor lands after the last character, so "ls"
                // gives 2.
                CursorPosition = str.Length;
            }
        }

        public void TypeKey(char key)
        {
            _builder.Insert(CursorPosition, key);
            // Any typed character drops the current autocomplete, and Append does too.
            CurrentAutoComplete = null;
            CursorPosition++;
        }

        public void Append(char key)
        {
            // Jumping to the end first means "ab" with cursor 0 plus 'c' gives "abc", not "cab".
            CursorPosition = _builder.Length;
            TypeKey(key);
        }

        public void TryBackspace()
        {
            // At cursor 0 nothing is removed; on "abc" with cursor 2, 'b' goes and the cursor
            // becomes 1.
            if (CursorPosition - 1 >= 0)
            {
                _builder.Remove((CursorPosition - 1), 1);
                CursorPosition--;
            }
        }

        public void MoveCursor(int amount)
        {
            int target = CursorPosition + amount;
            // A target equal to Length is allowed, since the cursor may sit after the last
            // character.
            if (target < 0 || target > _builder.Length)
            {
                throw new InvalidOperationException("Cursor out of bounds!");
            }
            CursorPosition = target;
        }

        public char this[int index] => _builder[index];
        public int Length => _builder.Length;
        public override string ToString() => _builder.ToString();
    }
}

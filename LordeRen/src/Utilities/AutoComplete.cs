/*
 * Gathers every command name, alias and subcommand name for a shell. It keeps the sorted names
 * that start with the typed text and contain the same number of spaces, then hands them out one at
 * a time in a loop. Duplicates are not removed.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using LordeRen.CommandSystem;

namespace LordeRen.Utilities;

public sealed class AutoComplete
{
    private readonly ImmutableArray<string> _applicable_commands;

    /// <summary>
    /// The index of the next name to return. It wraps back to 0 after the last name.
    /// </summary>
    private int _commands_index_pointer;

    public AutoComplete(string initial_string, ShellType shell)
    {
        List<string> commands = [];
        foreach (KeyValuePair<string, string?> alias in Commands.GetCommandAliases(
                     shell,
                     static x => x.FullName
                 ))
        {
            // A null value adds just the key. A key that already begins with its value also adds
            // just the key. Otherwise both strings are offered as candidates.
            if (alias.Value == null)
            {
                commands.Add(alias.Key);
            }
            else if (alias.Key.StartsWith(alias.Value))
            {
                commands.Add(alias.Key);
            }
            else
            {
                commands.Add(alias.Key);
                commands.Add(alias.Value);
            }
        }

        commands.AddRange(Commands.GetSubCommandFullNames(shell));
        commands.Sort();

        // Counting spaces keeps matches at the typed level. For example, "co" can match "config"
        // but not "config set", while "config " matches "config set".
        int depth = initial_string.Count(c => c == ' ');
        _applicable_commands = ImmutableCollectionsMarshal.AsImmutableArray(
            commands
                .Where(x => x.StartsWith(initial_string))
                .Where(x => x.Count(c => c == ' ') == depth)
                .ToArray()
        );
    }

    public bool Empty()
    {
        return _applicable_commands.IsEmpty;
    }

    /// <summary>
    /// Returns null when there are no matches. Otherwise it cycles through the matches, starting
    /// over after the last one.
    /// </summary>
    public string? GetNext()
    {
        if (_applicable_commands.IsEmpty)
        {
            return null;
        }

        string element = _applicable_commands[_commands_index_pointer];
        if (_commands_index_pointer + 1 < _applicable_commands.Length)
        {
            _commands_index_pointer++;
        }
        else
        {
            _commands_index_pointer = 0;
        }

        return element;
    }
}

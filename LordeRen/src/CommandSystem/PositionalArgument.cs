/*
 * Base for positional arguments. It splits the input from a start index into quoted or
 * space-separated tokens and hands the token at Position to the subclass's Parse. It reports a
 * RetrievalStatus alongside the value and also formats the help entry.
 */
using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem;

public abstract partial class PositionalArgument<T> : ICommandComponent
{
    protected PositionalArgument(string description, string name, int position, bool required)
    {
        Description = description;
        Position = position;
        Name = name;
        Required = required;
    }

    public string Description { get; }
    public int Position { get; }

    public string Name { get; }

    public bool Required { get; }
    public virtual string? HelpTypeOverride => null;

    /// <summary>
    /// A token is either a double-quoted span that follows a space, or a run of non-space
    /// characters followed by a space. Inside quotes, any character after a backslash is taken as
    /// is, so \" does not end the span. The quotes stay in the match.
    /// </summary>
    [GeneratedRegex("(?<= )(\"(?>(?(?<=\\\\).|[^\"]))+\")|([^ ]+)(?= )")]
    private static partial Regex PositionalArgumentRegex();

    protected abstract T? Parse(string input);

    /// <summary>
    /// start_index null means no positional input. Position is 1-based; an unparsable token gives
    /// PARSE_FAILURE with a default value.
    /// </summary>
    public virtual T? GetValueIn(string input, int? start_index, out RetrievalStatus status)
    {
        if (!start_index.HasValue)
        {
            status = RetrievalStatus.NOT_FOUND;
            return default;
        }

        // The appended space lets the last token satisfy the lookahead: "a b" becomes "a b ",
        // which matches "a" and "b".
        var trimmed = input[start_index.Value..] + " ";

        var match_collection = PositionalArgumentRegex().Matches(trimmed);
        
        // Asking for Position 3 when only two tokens exist gives NOT_FOUND rather than
        // PARSE_FAILURE.
        if (match_collection.Count < Position)
        {
            status = RetrievalStatus.NOT_FOUND;
            return default;
        }

        var parsed = Parse(match_collection[Position - 1].Value);

        status = parsed is null
            ? RetrievalStatus.PARSE_FAILURE
            : RetrievalStatus.SUCCESS;

        return parsed;
    }

    /// <summary>
    /// The summary shows the name plus the type name, or the override when one is given, for
    /// example "count : (Int32)".
    /// </summary>
    public virtual string GetHelpText() => HelpGenerator.GenerateTwoPartHelpEntry($"{Name} : ({HelpTypeOverride ?? typeof(T).Name})", Description);
}

/*
 * Named option carrying a string value. Parse accepts a single bare word as is, or a whole input
 * wrapped in double quotes, returning the text between them. Any other form, including empty
 * input, yields null.
 */
using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem;

public sealed partial class StringArgument : ParameterizedCommandArgument<string>, IParsableArgument<StringArgument>
{
    private StringArgument(ArgumentOptions options, string value)
    {
        ValidateName(options.Name);
        
        Name = options.Name;
        Description = options.Description;
        Alias = options.Alias;
        Value = value;
    }

    public override string Description { get; protected init; }
    public override string Name { get; protected init; }
    public override string Value { get; }

    /// <summary>
    /// Captures the text between an opening and a closing quote. The negative lookahead rejects
    /// content holding an inner quote not preceded by a backslash, except one within its first two
    /// characters.
    /// </summary>
    [GeneratedRegex("\"((?!.+[^\\\\]\".+).+)\"")]
    internal static partial Regex StringRegex();

    public static StringArgument? Parse(string input, ArgumentOptions options)
    {
        // This also guards the input[0] read on the next line.
        if (string.IsNullOrEmpty(input)) return null;
        // A word without spaces that doesn't start with a quote is kept verbatim, quotes and all:
        // ab"c returns ab"c.
        if (!input.Contains(' ') && input[0] != '"') return new StringArgument(options, input);
        
        var match_collection = StringRegex().Matches(input);
        if (match_collection.Count != 1) return null;
        
        var match = match_collection[0];
        // Together with the length checks, this accepts only one match that spans the whole input,
        // so the group is exactly everything between the outer quotes.
        if (match.Index != 0) return null;
        if (match.Length != input.Length) return null;

        var group = match.Groups[1];
        if (group.Length != input.Length - 2) return null;

        return new StringArgument(options, group.Value);
    }
}

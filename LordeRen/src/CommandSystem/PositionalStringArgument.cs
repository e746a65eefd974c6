/*
 * Positional text argument. A bare word is returned unchanged, while a quoted token is unwrapped
 * with StringArgument's regex, giving null unless exactly one quoted span matches.
 */
using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem;

public sealed class PositionalStringArgument(string description, string name, int position, bool required)
    : PositionalArgument<string>(description, name, position, required)
{
    private static Regex StringRegex => StringArgument.StringRegex();
    
    protected override string? Parse(string input)
    {
        // For example, hello returns hello, while "hello world" goes on to the regex and returns
        // hello world.
        if (!input.StartsWith('"') && !input.Contains(' ')) return input;
        
        var match_collection = StringRegex.Matches(input);
        if (match_collection.Count != 1) return null;
        
        var match = match_collection[0];
        if (match.Groups.Count != 2) return null;

        var group = match.Groups[1];
        return group.Value;
    }
}

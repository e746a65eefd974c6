/*
 * Builds plain-text help pages. GenerateHelpText writes a usage line, the description and optional
 * remarks, then each positional argument's and each option's own help text, separated by blank
 * lines. GenerateTwoPartHelpEntry lays out a single entry: an indented summary, then a body that
 * is word-wrapped in a column starting near character 40. Positional argument classes build their
 * GetHelpText with GenerateTwoPartHelpEntry, so both methods shape the same page.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem;

public static partial class HelpGenerator
{
    /// <summary>
    /// An expression-bodied property, so every read creates a new CommandFlag.
    /// </summary>
    public static CommandFlag HelpFlag => new("help", "Displays this help page.", 'h');
    
    public static string GenerateHelpText(HelpConfiguration options)
    {
        StringBuilder sb = new();

        if (options.UsageOverride is null)
        {
            sb.Append($"Usage: {options.Name} ");

            if (options.Arguments.Count != 0)
            {
                sb.Append("[options] ");
            }

            // The elements are dynamic because positional arguments have different generic types.
            // Required and Name are bound at run time, and an element lacking either member
            // throws.
            foreach (dynamic argument in options.PositionalArguments)
            {
                if (argument.Required)
                {
                    sb.Append($"<{argument.Name}> ");
                }
                else
                {
                    sb.Append($"[{argument.Name}] ");
                }
            }

            // Drops the trailing space after the last token. With no options and no positionals,
            // "Usage: name " becomes "Usage: name".
            sb.Remove(sb.Length - 1, 1);
        }
        else
        {
            sb.Append(options.UsageOverride);
        }
        
        // The leading newline ends the usage line, and the trailing newline plus AppendLine leaves
        // a blank line after the description.
        sb.AppendLine($"\n{options.Description}\n");

        if (options.Remarks is not null)
        {
            sb.Append(options.Remarks);
            sb.Append("\n\n");
        }

        if (options.PositionalArguments.Count != 0)
        {
            foreach (ICommandComponent argument in options.PositionalArguments)
            {
                sb.AppendLine(argument.GetHelpText());
                sb.AppendLine();
            }
        }

        foreach (CommandArgument argument in options.Arguments)
        {
            sb.AppendLine(argument.GetHelpText());
            sb.AppendLine();
        }

        // Removes the last character appended, which ends the final blank line. That line comes
        // from the last entry or, if there are no entries, from the description.
        sb.Remove(sb.Length - 1, 1);

        return sb.ToString();
    }

    /// <summary>
    /// Counts the characters after the last '\n', or the whole length if there is none; for "ab\ncd
    /// " this gives 6 - 3 = 3.
    /// </summary>
    private static int LengthSinceLineBreak(StringBuilder sb)
    {
        int length = sb.Length;
        
        for (int i = length; i > 0; i--)
        {
            if (sb[i - 1] == '\n')
            {
                return length - i;
            }
        }

        return length;
    }
    
    [GeneratedRegex("[ ]+")]
    private static partial Regex OneOrMoreSpaces();
    
    public static string GenerateTwoPartHelpEntry(string summary, string body)
    {
        const int tab_length = 4;
        const int line_length = 80;
        const int entire_body_length = line_length;
        
        StringBuilder sb = new(new string(' ', tab_length));
        sb.Append(summary);
        // Pads the line to column 40 (line_length / 2), always with at least one space. A
        // 14-character summary gives 4 + 14 = 18 characters, so 22 spaces are added.
        sb.Append(new string(' ', Math.Max(1, entire_body_length / 2 - sb.Length)));

        int tabbed_length = sb.Length;
        // Wraps at the body column plus 40. Continuation lines are indented by the same
        // tabbed_length, so the threshold measures every line alike.
        int line_threshold = tabbed_length + (entire_body_length / 2);

        string body_replaced = body.Replace('\n', ' ');
        
        // Newlines were turned into spaces above, and runs of spaces collapse to one here, so the
        // split yields single words.
        string[] words = OneOrMoreSpaces().Replace(body_replaced, " ").Split(' ');
        
        for (int i = 0; i < words.Length; i++)
        {
            sb.Append(words[i]);
            sb.Append(' ');
            
            // Stops before the last word can add a break, so the entry never ends with an empty
            // indented line.
            if (i == words.Length - 1) break;
            
            // The check runs after a word is appended, so a line can run past the threshold by one
            // word before breaking.
            if (LengthSinceLineBreak(sb) >= line_threshold)
            {
                sb.Append($"\n{new string(' ', tabbed_length)}");
            }
        }
        
        return sb.ToString();
    }
}

/*
 * Positional argument whose value is the index of its token in Names. NestedCommand fills Names
 * with sub-command names and maps the index back to a name.
 */
using System.Text;

namespace LordeRen.CommandSystem;

public class PositionalEnumArgument(string description, string name, int position, bool required)
    : PositionalArgument<int?>(description, name, position, required)
{
    /// <summary>
    /// Order matters, because Parse returns positions in this list and callers read Names[index]
    /// back.
    /// </summary>
    public readonly List<string> Names = [];

    /// <summary>
    /// Exact, case-sensitive match; any unknown name yields null, which the caller treats as
    /// PARSE_FAILURE.
    /// </summary>
    protected override int? Parse(string input)
    {
        for (int i = 0; i < Names.Count; i++)
        {
            var name = Names[i];
            if (name == input) return i;
        }

        return null;
    }

    public override string GetHelpText()
    {
        var sb = new StringBuilder(HelpGenerator.GenerateTwoPartHelpEntry(Name, Description));
        
        sb.AppendLine($"\n    Possible values for <{Name}>:");
        
        // Sorts a copy, so the help lists values alphabetically without changing the order that
        // Parse's indexes depend on.
        var sorted = new List<string>(Names);
        sorted.Sort();
        
        foreach (var name in sorted)
        {
            sb.AppendLine($"    - {name}");
        }
        
        return sb.ToString();
    }
}

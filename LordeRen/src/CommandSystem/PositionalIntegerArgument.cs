/*
 * Positional argument parsed with int.TryParse. A non-numeric token, a quoted token or a value
 * outside the Int32 range gives null, which marks PARSE_FAILURE.
 */
namespace LordeRen.CommandSystem;

public sealed class PositionalIntegerArgument(string description, string name, int position, bool required)
    : PositionalArgument<int?>(description, name, position, required)
{
    public override string? HelpTypeOverride => "Int32";
    
    protected override int? Parse(string input) => int.TryParse(input, out var value) ? value : null;
}

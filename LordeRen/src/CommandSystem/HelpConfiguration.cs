/*
 * Carries everything GenerateHelpText needs to render a help page. The constructor's extended
 * description becomes Remarks, and a non-null UsageOverride replaces the generated usage line.
 */
namespace LordeRen.CommandSystem;

public readonly struct HelpConfiguration(
    string name,
    string description,
    string? extended_description,
    ArgumentCollection arguments,
    List<ICommandComponent> positional_arguments
    )
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string? Remarks { get; } = extended_description;
    public ArgumentCollection Arguments { get; } = arguments;
    public List<ICommandComponent> PositionalArguments { get; } = positional_arguments;
    public string? UsageOverride { get; init; } = null;
}

/*
 * Named option whose value is a PreviewVersion. Parse is the only way to build one, since the
 * constructor is private, and it returns null when PreviewVersion.TryParse rejects the text.
 */
using LorroRo.Versioning;

namespace LordeRen.CommandSystem;

public sealed class PreviewVersionArgument : ParameterizedCommandArgument<PreviewVersion>,
    IParsableArgument<PreviewVersionArgument>
{
    /// <summary>
    /// Makes the help name read name=&lt;Version Number&gt; instead of the type name.
    /// </summary>
    public override string? HelpTypeOverride => "Version Number";
    
    private PreviewVersionArgument(ArgumentOptions options, PreviewVersion value)
    {
        ValidateName(options.Name);
        
        Name = options.Name;
        Description = options.Description;
        Alias = options.Alias;
        Value = value;
    }

    public override string Description { get; protected init; }
    public override string Name { get; protected init; }
    public override PreviewVersion Value { get; }

    public static PreviewVersionArgument? Parse(string input, ArgumentOptions options)
    {
        return PreviewVersion.TryParse(input, out var value) ? new PreviewVersionArgument(options, value) : null;
    }
}

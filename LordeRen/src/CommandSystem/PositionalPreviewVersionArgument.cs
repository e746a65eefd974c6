using LorroRo.Versioning;

namespace LordeRen.CommandSystem;

public sealed class PositionalPreviewVersionArgument(string description, string name, int position, bool required)
    : PositionalArgument<PreviewVersion>(description, name, position, required)
{
    public override string? HelpTypeOverride => "Version Number";

    /// <summary>
    /// A failed parse returns null, which marks the positional argument PARSE_FAILURE.
    /// </summary>
    protected override PreviewVersion? Parse(string input) =>
        PreviewVersion.TryParse(input, out var version) ? version : null;
}

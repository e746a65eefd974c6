/*
 * Base for named options that carry a typed value written as name=value. Help shows the value
 * type, and matching checks only the text before the first '='.
 */
namespace LordeRen.CommandSystem;

public abstract class ParameterizedCommandArgument<T> : CommandArgument
{
    public abstract T Value { get; }

    public virtual string? HelpTypeOverride => null;
    public static Type ParameterType => typeof(T);

    protected override string GetHelpName() => $"{Name}=<{HelpTypeOverride ?? ParameterType.Name}>";

    /// <summary>
    /// Input without '=' never matches, while "a=b=c" is matched on "a" alone.
    /// </summary>
    public override bool Matches(string input)
    {
        var split = input.Split('=');
        if (split.Length < 2) return false;

        return base.Matches(split[0]);
    }
}

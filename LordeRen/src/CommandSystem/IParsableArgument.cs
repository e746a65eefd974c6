namespace LordeRen.CommandSystem;

/// <summary>
/// A named argument type that builds itself, value included, from the text after '='.
/// </summary>
public interface IParsableArgument<TSelf> where TSelf : IParsableArgument<TSelf>
{
    /// <summary>
    /// Returns null when the text is not a valid value.
    /// </summary>
    static abstract TSelf? Parse(string input, ArgumentOptions options);
}

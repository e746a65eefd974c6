using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem;

/// <summary>
/// Base of the named arguments, typed as "--name" or "-a" (the alias), with "=value" for valued
/// ones.
/// </summary>
public abstract partial class CommandArgument
{
    public abstract string Name { get; protected init; }
    public abstract string Description { get; protected init; }

    public char? Alias { get; protected init; }

    /// <summary>
    /// Lower-case words joined by single hyphens, e.g. "local-url"; a space or '=' would split the
    /// name when typed.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex NameRegex();

    /// <exception cref="ArgumentException">The name cannot be typed as "--name".</exception>
    protected static void ValidateName(string name)
    {
        if (!NameRegex().IsMatch(name))
        {
            throw new ArgumentException($"Invalid argument name: '{name}'", nameof(name));
        }
    }

    protected virtual string GetHelpName() => Name;

    /// <summary>
    /// Takes a single token, e.g. "--help" or "-h".
    /// </summary>
    public virtual bool Matches(string input)
    {
        return input == $"--{Name}" || (Alias is not null && input == $"-{Alias}");
    }

    public virtual string GetHelpText()
    {
        string summary = Alias is null ? $"--{GetHelpName()}" : $"-{Alias}, --{GetHelpName()}";
        return HelpGenerator.GenerateTwoPartHelpEntry(summary, Description);
    }
}

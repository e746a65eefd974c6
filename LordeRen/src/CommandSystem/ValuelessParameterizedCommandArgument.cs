using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem;

/// <summary>
/// Declares a "--name=value" argument; the T holding a typed value is only built by GetValueFrom,
/// through T.Parse.
/// </summary>
public sealed partial class ValuelessParameterizedCommandArgument<T> : CommandArgument
    where T : CommandArgument, IParsableArgument<T>
{
    public ValuelessParameterizedCommandArgument(string name, string description, char? shortname = null)
    {
        ValidateName(name);

        Name = name;
        Description = description;
        Alias = shortname;
    }

    public override string Description { get; protected init; }
    public override string Name { get; protected init; }

    /// <summary>
    /// Any named argument: "--name", "-a", either followed by "=value" where the value is a run of
    /// non-space characters or a double-quoted string keeping backslash-escaped quotes. It must
    /// stand alone between spaces or the ends of the input.
    /// </summary>
    [GeneratedRegex("(?<=^|\\s)(?:--[a-zA-Z0-9][a-zA-Z0-9-]*|-[a-zA-Z])(?:=(?:\"(?:\\\\.|[^\"\\\\])*\"|[^\\s\"]\\S*))?(?=\\s|$)")]
    public static partial Regex FullArgumentRegex();

    /// <summary>
    /// Example: a PreviewVersionArgument named "from" shows as "from=&lt;Version Number&gt;". T is
    /// only built by Parse, so its HelpTypeOverride is read from an instance never constructed.
    /// </summary>
    protected override string GetHelpName()
    {
        dynamic sample = RuntimeHelpers.GetUninitializedObject(typeof(T));
        string type_name = sample.HelpTypeOverride ?? typeof(T).BaseType!.GetGenericArguments()[0].Name;
        return $"{Name}=<{type_name}>";
    }

    public override bool Matches(string input)
    {
        // Only "name=value" input can match; a bare name without '=' is rejected.
        var split = input.Split('=', 2);
        return split.Length == 2 && base.Matches(split[0]);
    }

    /// <summary>
    /// Returns null when the argument is absent; a value that T.Parse rejects is a syntax error
    /// rather than a silently ignored option.
    /// </summary>
    public T? GetValueFrom(string args)
    {
        foreach (Match match in FullArgumentRegex().Matches(args))
        {
            if (!Matches(match.Value)) continue;

            var value = match.Value[(match.Value.IndexOf('=') + 1)..];
            return T.Parse(value, new ArgumentOptions(Name, Description) { Alias = Alias })
                ?? throw new InvalidSyntaxException($"Invalid value for: --{Name}!");
        }

        return null;
    }
}

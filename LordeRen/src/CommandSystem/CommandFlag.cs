namespace LordeRen.CommandSystem;

/// <summary>
/// A named argument without a value: true when "--name" or "-a" is present.
/// </summary>
public sealed class CommandFlag : CommandArgument
{
    public CommandFlag(string name, string description, char? shortname = null)
    {
        ValidateName(name);

        Name = name;
        Description = description;
        Alias = shortname;
    }

    public override string Description { get; protected init; }
    public override string Name { get; protected init; }

    /// <summary>
    /// Compares whole tokens, so "--local" is not found in "--local-url=..." nor "-l" in "-lx".
    /// </summary>
    public bool SearchIn(string args)
    {
        foreach (var token in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Matches(token)) return true;
        }

        return false;
    }
}

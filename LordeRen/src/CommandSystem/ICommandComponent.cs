namespace LordeRen.CommandSystem;

/// <summary>
/// Anything that gets an entry on a help page: commands and positional arguments.
/// </summary>
public interface ICommandComponent
{
    string Name { get; }

    string GetHelpText();
}

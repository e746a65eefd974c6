/*
 * Bundles a name, a description and an optional one-character alias, which the argument
 * constructors copy into their own properties.
 */
namespace LordeRen.CommandSystem;

public sealed class ArgumentOptions
{
    public ArgumentOptions(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }
    public string Description { get; }

    public char? Alias { get; init; }
}

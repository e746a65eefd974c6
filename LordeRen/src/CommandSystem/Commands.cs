using System.Reflection;

namespace LordeRen.CommandSystem;

/// <summary>
/// Registry of every command class marked with <see cref="RegisterCommand"/>, looked up by name or
/// alias within a shell.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Sub-commands are held too, as NONE, which no shell matches; only their parent reaches them.
    /// </summary>
    private static Dictionary<Type, ShellType> _registered = new();

    public static Task Initialize()
    {
        var registered = new Dictionary<Type, ShellType>();

        foreach (var type in typeof(Commands).Assembly.GetTypes())
        {
            var attribute = type.GetCustomAttribute<RegisterCommand>();
            if (attribute is null || type.IsAbstract || !type.IsSubclassOf(typeof(Command))) continue;

            registered.Add(type, attribute.Shell);
        }

        _registered = registered;
        return Task.CompletedTask;
    }

    private static IEnumerable<Type> GetCommandTypes(ShellType shell)
    {
        return _registered.Where(x => x.Value.IsApplicableForShell(shell)).Select(static x => x.Key);
    }

    public static bool CommandExists(string name, ShellType shell)
    {
        return GetCommandTypes(shell).Any(x => Command.GetNameOfDerivative(x) == name);
    }

    public static bool CommandExistsByAlias(string alias, ShellType shell)
    {
        return GetCommandTypes(shell).Any(x => Command.GetAliasOfDerivative(x) == alias);
    }

    /// <summary>
    /// A name is looked up before the aliases, so an alias can never hide another command.
    /// </summary>
    /// <exception cref="ArgumentException">No command of that name or alias exists in the shell.</exception>
    public static async Task InvokeCommand(string name, ShellType shell, string args, CommandOutput output)
    {
        var type = GetCommandTypes(shell).FirstOrDefault(x => Command.GetNameOfDerivative(x) == name)
            ?? GetCommandTypes(shell).FirstOrDefault(x => Command.GetAliasOfDerivative(x) == name)
            ?? throw new ArgumentException($"Command '{name}' does not exist in the {shell} shell.", nameof(name));

        await Command.InvokeAsync(type, shell, args, output);
    }

    /// <summary>
    /// Keys are what the selector reads from each command (e.g. its name), values its alias or null.
    /// </summary>
    public static Dictionary<string, string?> GetCommandAliases(ShellType shell, Func<Command, string> selector)
    {
        var aliases = new Dictionary<string, string?>();

        foreach (var type in GetCommandTypes(shell))
        {
            var command = (Command)Activator.CreateInstance(type, string.Empty, shell)!;
            aliases.Add(selector(command), command.Alias);
        }

        return aliases;
    }

    /// <summary>
    /// Sorted by name, which is the order the help page lists them in.
    /// </summary>
    public static SortedDictionary<string, string> GetCommandDescriptions(ShellType shell)
    {
        var descriptions = new SortedDictionary<string, string>();

        foreach (var type in GetCommandTypes(shell))
        {
            descriptions.Add(Command.GetNameOfDerivative(type), Command.GetDescriptionOfDerivative(type));
        }

        return descriptions;
    }

    /// <summary>
    /// Full names of the sub-commands at every depth below the shell's nested commands, e.g. "pin
    /// set" and "user balance add".
    /// </summary>
    public static List<string> GetSubCommandFullNames(ShellType shell)
    {
        List<string> names = [];

        foreach (var type in GetCommandTypes(shell).Where(static x => x.IsSubclassOf(typeof(NestedCommand))))
        {
            AddSubCommandFullNames(type, names);
        }

        return names;
    }

    private static void AddSubCommandFullNames(Type nested_command, List<string> names)
    {
        foreach (var sub_command in NestedCommand.GetSubCommandsOfDerivative(nested_command).Values)
        {
            names.Add(Command.GetFullNameOfDerivative(sub_command));

            if (sub_command.IsSubclassOf(typeof(NestedCommand)))
            {
                AddSubCommandFullNames(sub_command, names);
            }
        }
    }
}

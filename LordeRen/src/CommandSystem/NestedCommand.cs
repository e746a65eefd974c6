/*
 * Dispatches to sub-commands. A required enum positional at position 1 names the sub-command, and
 * a continuous string at position 2 carries the rest of the line. Derived constructors register
 * sub-command types with AddSubCommand, which fills both the name-to-type map and the enum's
 * accepted names. InvokeAsync shows a named sub-command's help when --help is set, and OnExecute
 * runs the chosen type with the remaining text in the same shell.
 */
namespace LordeRen.CommandSystem;

public abstract class NestedCommand : Command
{
    /// <summary>
    /// Keyed by sub-command name in sorted order. The enum argument's Names keep insertion order
    /// instead, so the two are joined by name, never by index.
    /// </summary>
    public SortedDictionary<string, Type> SubCommands { get; } = new();

    protected abstract string SubCommandGenericName { get; }
    protected abstract string SubCommandGenericArgumentsName { get; }
    
    private readonly PositionalEnumArgument _argument;

    protected NestedCommand(string args, ShellType shell) : base(args, shell)
    {
        _argument = new PositionalEnumArgument(string.Empty, SubCommandGenericName, 1, true);
        // Uses the base method directly because the override below always throws. Added in
        // position order, since the help page lists them in the order added.
        base.AddPositionalArgument(_argument);
        base.AddPositionalArgument(new ContinuousStringArgument($"Represents any amount of arguments passed to '{SubCommandGenericName}'.", SubCommandGenericArgumentsName, 2, false));
    }

    /// <summary>
    /// Builds an instance with empty args and the UNIVERSAL shell only to read its map. The type
    /// therefore needs a (string, ShellType) constructor, and only sub-commands added during
    /// construction appear.
    /// </summary>
    public static SortedDictionary<string, Type> GetSubCommandsOfDerivative(Type derivative)
    {
        return ((NestedCommand)Activator.CreateInstance(derivative, string.Empty, ShellType.UNIVERSAL)!).SubCommands;
    }

    protected void AddSubCommand<TSelf, T>() where TSelf : NestedCommand where T : ISubCommand
    {
        var type = typeof(T);
        var name = GetNameOfDerivative(type);
        // Refuses a duplicate name here, before SubCommands.Add would throw on the repeated key.
        if (SubCommands.Any(x => x.Key == name)) throw new ArgumentException("Cannot add two sub-commands with the same name!");
        // TSelf must be this instance's exact runtime type, so a subclass of the registering
        // command fails this check.
        if (typeof(TSelf) != GetType()) throw new ArgumentException($"Sub-Command must inherit from: `SubCommand<{GetType()}>`");
        
        SubCommands.Add(name, type);
        // Adding the name here lets the enum's Parse accept it; its index in Names is the value
        // that position 1 yields.
        _argument.Names.Add(name);
    }
    
    protected override void AddPositionalArgument(ICommandComponent positional_argument)
    {
        throw new InvalidOperationException("Cannot add additional positional arguments to a NestedCommand");
    }

    public override async Task InvokeAsync(CommandOutput output)
    {
        // An ArgumentException from the lookup is swallowed and leaves this null. A missing or
        // unknown sub-command then falls through to the base invocation.
        int? arg_int = null;
        try
        {
            arg_int = GetPositionalArgumentValue<int?>(1);
        }
        catch (ArgumentException)
        {
        }

        // Maps the parsed index back to the name; for example, index 0 is the first sub-command
        // added.
        var sub_command = arg_int is null ? null : _argument.Names[arg_int.Value];

        // --help together with a sub-command prints that sub-command's help and returns. --help
        // alone is passed on to the base.
        if (GetValue<bool>("help"))
        {
            if (sub_command is not null)
            {
                var key_value_pair = SubCommands.Single(x => x.Key == sub_command);
                await output.WriteLine(GetHelpTextOfDerivative(key_value_pair.Value));
                return;
            }
        }
        
        await base.InvokeAsync(output);
    }
    
    protected override async Task OnExecute(CommandOutput output)
    {
        var name = _argument.Names[GetPositionalArgumentValue<int?>(1)!.Value];
        var args = GetPositionalArgumentValue<string>(2) ?? string.Empty;

        try
        {
            // Drops the first name.Length characters of the position-2 text: with name "list" and
            // text "list -a", this leaves " -a". Text shorter than the name throws in the slice
            // and becomes empty.
            args = args[name.Length..];
        }
        catch (ArgumentOutOfRangeException)
        {
            args = string.Empty;
        }
        
        var kvp = SubCommands.Single(x => x.Key == name);

        // Runs the sub-command type with the leftover text, keeping this command's shell and
        // output.
        await InvokeAsync(kvp.Value, ShellEnvironment, args, output);
    }
}

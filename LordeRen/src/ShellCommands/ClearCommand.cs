/*
 * Registers a command, available in every shell type, that writes out pending command output and
 * then clears the console.
 */
using LordeRen.CommandSystem;
using LordeRen.Utilities;

namespace LordeRen.ShellCommands;

[RegisterCommand(ShellType.UNIVERSAL)]
public sealed class ClearCommand : Command
{
    public ClearCommand(string args, ShellType shell) : base(args, shell)
    {
    }

    public override string Name => "clear";
    public override string Alias => "cls";
    public override string Description => "Clears the console.";

    protected override async Task OnExecute(CommandOutput output)
    {
        // The flush runs before the clear, so buffered output is not written onto the emptied
        // screen afterwards.
        await output.ForceFlush(true);
        ShellHelper.Clear(true);
    }
}

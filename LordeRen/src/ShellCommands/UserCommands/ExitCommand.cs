/*
 * Logs the current user out through the client and then asks LordeRenShell to end the application.
 */
using LordeRen.CommandSystem;

namespace LordeRen.ShellCommands.UserCommands;

[RegisterCommand(ShellType.USER_SHELL)]
public sealed class ExitCommand : Command
{
    public ExitCommand(string args, ShellType shell) : base(args, shell)
    {
    }

    public override string Name => "exit";

    public override string Description => "Logs out the current user and quits the application.";

    protected override async Task OnExecute(CommandOutput output)
    {
        await output.UseLoadingSpinner();
        await Logger.LogAsync("INFO", "Logging out the current user...");
        await Client.Logout();
        // The exit request is made only after Logout has been awaited.
        LordeRenShell.RequestExit();
    }
}

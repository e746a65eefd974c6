/*
 * Defines the "logout" command, registered under ShellType.UNIVERSAL, which shows a loading
 * spinner, logs an INFO message and then awaits the client's logout.
 */
using System.Threading.Tasks;
using LordeRen.CommandSystem;

namespace LordeRen.ShellCommands;
[RegisterCommand(ShellType.UNIVERSAL)]
public sealed class LogoutCommand: Command
{
    public LogoutCommand(string args, ShellType shell): base(args, shell) {}
    public override string Name => "logout";
    public override string Description => "Logs out the current user.";
    protected override async Task OnExecute(CommandOutput output)
    {
        // The spinner is started first so the output shows progress while the logout call is
        // awaited.
        await output.UseLoadingSpinner();
        await Logger.LogAsync("INFO", "Logging out the current user...");
        await Client.Logout();
    }
}

/*
 * Lets a user in the user shell switch to the admin shell. It shows a spinner, asks the client to
 * elevate, and on success stores the returned administrator in LordeRenShell.AdminClient and
 * switches LordeRenShell.Shell to ADMIN_SHELL. Each attempt is logged.
 */
using LordeRen.CommandSystem;
using LordeRenAPI = ZalnoRix.LordeRenAPI;

namespace LordeRen.ShellCommands.UserCommands;

[RegisterCommand(ShellType.USER_SHELL)]
public sealed class AdminCommand : Command
{
    public AdminCommand(string args, ShellType shell) : base(args, shell)
    {
    }

    public override string Name => "admin";

    public override string Description => "Used to access the admin shell.";

    protected override string Remarks => "Note: Your account must be an administrator to use this command.";

    protected override async Task OnExecute(CommandOutput output)
    {
        await output.UseLoadingSpinner();
        await Logger.LogAsync("INFO", "Attempting to enter admin shell...");
        LordeRenAPI.LordeRenAdministrator? adminResult = await Client.TryElevate();
        // A null result from TryElevate is treated as denial: the command reports it and returns
        // early.
        if (adminResult is null)
        {
            await Logger.LogAsync("INFO", "Access denied, the current user is not an administrator.");
            await output.WriteLine("Permission denied! You are not an administrator.");
            return;
        }
        await Logger.LogAsync("INFO", "Successfully entered the admin shell!");
        // Both shared shell fields are set only after a non-null result, so a denied attempt
        // leaves the current shell and client unchanged.
        LordeRenShell.AdminClient = adminResult;
        LordeRenShell.Shell = ShellType.ADMIN_SHELL;

        await output.WriteLine("You have now entered the admin shell. Your available commands have been updated.\n" +
                              $"Type 'help' for a list of commands, or type 'exit' to return to the standard shell.");
    }
}

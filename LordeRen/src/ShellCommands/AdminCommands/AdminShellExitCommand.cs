/*
 * Handles exit inside the administrator shell: with the quit flag it passes control to the user
 * shell's exit command; otherwise it drops the administrator client and makes the user shell the
 * active shell again.
 */
using LordeRen.CommandSystem;

namespace LordeRen.ShellCommands.AdminCommands
{
    [RegisterCommand(ShellType.ADMIN_SHELL)]
    public sealed class AdminShellExitCommand : Command
    {
        private const string quit_description =
            "Instead of returning to the standard user shell,\n" +
            "logs out the current user and quits the application.";

        public override string                    Name => "exit";
        public override string            Description => "Returns to the standard user shell.";

        public AdminShellExitCommand(string args, ShellType shell) : base(args, shell)
        {
            Arguments = new ArgumentCollection
            ([
                new CommandFlag("quit", quit_description, 'q')
            ]);
        }

        protected override async System.Threading.Tasks.Task OnExecute(CommandOutput output)
        {
            // With --quit or -q, this method leaves the admin state alone. It runs the user
            // shell's exit command with empty arguments and the same output, then returns right
            // after.
            if(GetFlag("quit"))
            {
                await Commands.InvokeCommand("exit", ShellType.USER_SHELL, string.Empty, output);
                return;
            }

            await Logger.LogAsync("INFO", $"Returning to standard user shell.");


            // Leave the Administrator-only shell.

            LordeRenShell.AdminClient = null;
            LordeRenShell.Shell = ShellType.USER_SHELL;
        }
    }
}

/*
 * Implements the "pin" command with three actions, check, remove and set, each using
 * Command.Client. Check and remove ask HasPIN first, and remove calls SetPIN with null only when a
 * PIN exists. Set prompts twice for the new PIN and loops until the entries match and SetPIN
 * accepts them, or until either prompt reports a cancel.
 */
using LordeRen.CommandSystem;
using System.Threading.Tasks;

namespace LordeRen.ShellCommands.UserCommands
{
    [RegisterCommand(ShellType.USER_SHELL)]
    public sealed class PINCommand : NestedCommand
    {
        public override string                    Name => "pin";
        public override string            Description => "Allows you to configure your PIN.";
        protected override string SubCommandGenericName => "action";
        protected override string SubCommandGenericArgumentsName => "action arguments";

        public PINCommand(string args, ShellType shell) : base(args, shell)
        {
            AddSubCommand<PINCommand, CheckCommand>();
            AddSubCommand <PINCommand, RemoveCommand>();
            AddSubCommand<PINCommand, SetCommand>();
        }

        [RegisterCommand(ShellType.NONE)]
        private sealed class CheckCommand : SubCommand<PINCommand>
        {
            public CheckCommand(string args, ShellType shell) : base(args, shell)
            {
            }

            public override string                    Name => "check";
            public override string            Description => "Checks if you have a PIN set.";

            protected override async Task OnExecute(CommandOutput output)
            {
                await output.UseLoadingSpinner();

                // Only the boolean from HasPIN is used; the PIN itself is not read here.
                if(await Command.Client.HasPIN())
                    await output.WriteLine("Your account has a PIN set.");
                else await output.WriteLine("Your account does not currently have a PIN set.");
            }
        }

        [RegisterCommand(ShellType.NONE)]
        private sealed class RemoveCommand : SubCommand<PINCommand>
        {
            public RemoveCommand(string args, ShellType shell) : base(args, shell)
            {
            }

            public override string                    Name => "remove";
            public override string            Description => "Removes the current PIN from your account.";

            protected override async Task OnExecute(CommandOutput output)
            {
                await output.UseLoadingSpinner();

                // With no PIN set, the command logs at INFO and returns without calling SetPIN.
                if(!await Command.Client.HasPIN())
                {
                    await Logger.LogAsync("INFO", "Account did not have a PIN. Nothing changed.");
                    await output.WriteLine("Your account does not have a PIN set!");
                    return;
                }

                // Sending null will set the PIN to be empty (unset).
                await Command.Client.SetPIN(null);
                await output.WriteLine("Successfully removed PIN!");
            }
        }

        [RegisterCommand(ShellType.NONE)]
        private sealed class SetCommand : SubCommand<PINCommand>
        {
            public SetCommand(string args, ShellType shell) : base(args, shell)
            {
            }

            public override string                    Name => "set";
            public override string            Description => "Sets or updates your PIN.";
            protected override string             Remarks =>
                "Notes:\n" +
                "- The PIN is not passed as an argument, you will be prompted to enter it.\n" +
                "- PIN can only be comprised of the digits 0 through 9.\n" +
                "- PIN must be between 4 and 8 characters, inclusive.";

            protected override async Task OnExecute(CommandOutput output)
            {
                await output.WriteLine("Type new PIN or press [ESC] to cancel.");
                string pin;

                // Declared outside the loop because both prompts write it and the check after the
                // loop chooses between the cancel and success messages.
                bool cancel;
                while (true)
                {
                    pin = LordeRenAuthenticator.HiddenPrompt(true, false, true, out _, out cancel);
                    // A cancel from the first prompt skips the second; a cancel from either prompt
                    // breaks out with cancel still true.
                    if (cancel)
                        break;

                    string pin2 = LordeRenAuthenticator.HiddenPrompt(true, false, true, out _, out cancel, "Retype PIN: ");
                    if (cancel)
                        break;

                    // A mismatch prints a message and starts over from the first prompt without
                    // contacting the server.
                    if (pin != pin2)
                    {
                        await output.WriteLine("The given inputs did not match!");
                        continue;
                    }

                    // The spinner starts only after both prompts, so it does not draw over them;
                    // after a rejected PIN the loop prompts again.
                    await output.UseLoadingSpinner();

                    try
                    {
                        await Command.Client.SetPIN(pin2);
                        break;
                    }
                    catch (System.ArgumentException)
                    {
                        // An ArgumentException from SetPIN is taken as an invalid PIN: the message
                        // is printed and the loop asks again, so "12" typed twice leads back to
                        // the first prompt if SetPIN rejects it.
                        await output.WriteLine("Invalid PIN! (PIN must be between 4 and 8 digits long.)");
                    }
                }

                // A successful SetPIN breaks with cancel false, because the second prompt has just
                // set it, so reaching here with true means the user cancelled.
                if(cancel)
                {
                    await output.WriteLine("\nPIN change cancelled.");
                    return;
                }

                await output.WriteLine("Your PIN was successfully updated!");
            }
        }
    }
}

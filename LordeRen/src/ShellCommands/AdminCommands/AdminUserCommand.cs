/*
 * Builds the administrator "user" command tree: info, create and delete act on one account, and
 * balance is itself a nested group with get, set, add and subtract actions. Each action that
 * targets an existing user derives from a user-selecting base, which hands OnExecute an already
 * resolved user, and they reach the server through Command.AdminClient. Create ends by invoking
 * the info action with the new account's UUID, so both write to one output. Add and subtract read
 * the current balance first and then write the computed total through SetBalance, the same call
 * set uses.
 */
using LordeRen.CommandSystem;
using LordeRen.Utilities;
using System.Linq;
using System.Threading.Tasks;
using LordeRenAPI = ZalnoRix.LordeRenAPI;

namespace LordeRen.ShellCommands.AdminCommands
{
    [RegisterCommand(ShellType.ADMIN_SHELL)]
    public sealed class AdminUserCommand : NestedCommand
    {
        public override string                    Name => "user";
        public override string            Description => "Allows administrators to manage user accounts.";

        protected override string SubCommandGenericName => "sub-command";
        protected override string SubCommandGenericArgumentsName => "sub-command arguments";

        public AdminUserCommand(string args, ShellType shell) : base(args, shell)
        {
            // Each sub-command is registered with this class as its parent type; the nested
            // classes themselves carry ShellType.NONE instead of a shell.
            AddSubCommand<AdminUserCommand, BalanceCommand>();
            AddSubCommand<AdminUserCommand, InfoCommand>();
            AddSubCommand<AdminUserCommand, CreateCommand>();
            AddSubCommand<AdminUserCommand, DeleteCommand>();
        }

        /// <summary>
        /// Appends only an apostrophe when the name ends in s or S, else apostrophe plus s: "Chris"
        /// gives "Chris'" and "Alice" gives "Alice's". Last() throws on an empty string.
        /// </summary>
        private static string AddPossessiveSuffix(string name) =>
            name + (name.Last() is 'S' or 's'? "'" : "'s");

        [RegisterCommand(ShellType.NONE)]
        private sealed class InfoCommand : UserSelectingSubCommand<AdminUserCommand>
        {
            public override string                    Name => "info";
            public override string            Description => "Gets detailed information about a user's account.";

            public InfoCommand(string args, ShellType shell) : base(args, shell)
            {
                SetArguments(new ArgumentCollection
                ([
                    new CommandFlag("flags", "Includes the account flags in the output.", 'f')
                ]));
            }

            protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
            {
                // Read once and used twice: it asks the server for the flags and later decides
                // whether the flags section is printed.
                bool include_flags = GetFlag("flags");

                var info = await Command.AdminClient.ViewUserAsAdministrator(user, include_flags);

                string account_type_string = info.Admin ? "Administrator" : "Standard User";
                // The n0 format groups thousands with no decimals under the current culture, so a
                // balance of 1234567 shows as 1,234,567 $agc in an en-US culture.
                string user_information =
                    $"Username     : {info.Username}\n" +
                    $"UUID         : {info.Uuid}\n" +
                    $"Balance      : {info.LordeRen:n0} $agc\n" +
                    $"Account Type : {account_type_string}";

                await output.WriteLine(user_information);

                // Display the account flags if they choose to.
                if(include_flags)
                {
                    // A null, empty or whitespace-only flags string counts as having no flags;
                    // otherwise the raw string is printed on its own line after a heading.
                    if(string.IsNullOrWhiteSpace(info.Flags))
                        await output.WriteLine("There are no flags on this account.");
                    else
                    {
                        await output.WriteLine("Account Flags:");
                        await output.WriteLine(info.Flags);
                    }
                }
            }
        }

        [RegisterCommand(ShellType.NONE)]
        private sealed class CreateCommand : SubCommand<AdminUserCommand>
        {
            public override string                    Name => "create";
            public override string            Description => "Creates a new LordeRen account.";
            protected override string             Remarks => "The password is not passed as an argument, you will be prompted to enter it.";

            public CreateCommand(string args, ShellType shell) : base(args, shell)
            {
                // The username is the first positional argument and is required; the password is
                // never taken from the arguments.
                AddPositionalArgument(new PositionalStringArgument("The username of the new account.", "username", 1, required: true));
            }

            protected override async Task OnExecute(CommandOutput output)
            {
                string username = GetPositionalArgumentValue<string>("username");
                string password;

                // Until they have typed two of the same password in a row.
                while(true)
                {
                    // Request two passwords, and continue until they're the same.
                    password          = LordeRenAuthenticator.HiddenPrompt(false, false, false, out _, out _);
                    string confirm_pw = LordeRenAuthenticator.HiddenPrompt(false, false, false, out _, out _, "Confirm Password: ");
                    // Both prompts discard their cancel output, so the loop ends only once the two
                    // entries are equal; two empty entries also count as a match.
                    if(password == confirm_pw) break;
            
                    await output.WriteLine("Passwords did not match!");
                }

                // The spinner starts only after the password prompts, so it does not draw over them.
                await output.UseLoadingSpinner();

                // This will only be null if the username already exists, so we check that. 
                var user_uuid = await Command.AdminClient.CreateAccount(username, password);
                // On null nothing further runs, so the info display below is reached only with a
                // UUID in hand.
                if(user_uuid == null)
                {
                    await output.WriteLine($"User '{username}' already exists!");
                    return;
                }

                await output.WriteLine("Successfully created account!");
                // Reuses the info action to show the new account, passing the UUID with the --uuid
                // option so the account is selected by UUID rather than by username.
                await Command.InvokeAsync<InfoCommand>($" --uuid {user_uuid.Value} ", ShellType.ADMIN_SHELL, output);
            }
        }

        [RegisterCommand(ShellType.NONE)]
        private sealed class DeleteCommand : UserSelectingSubCommand<AdminUserCommand>
        {
            public DeleteCommand(string args, ShellType shell) : base(args, shell)
            {}

            public override string                    Name => "delete";
            public override string            Description => "Permanently deletes a user's LordeRen account.";

            protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
            {
                // Declining leaves the account untouched and prints nothing.
                bool confirm = Confirmation.DisplayYesNo($"Are you sure you want to permanently delete '{user.Username}'?");
                if(!confirm) return;

                await Command.AdminClient.DeleteAccount(user);
                // The username and UUID printed come from the user object resolved before
                // deletion, not from the server.
                await output.WriteLine($"Successfully deleted account: '{user.Username}' [{user.Uuid}]");
            }
        }

        /// <summary>
        /// A sub-command of user that is itself nested: its own actions are registered with
        /// BalanceCommand as parent, and its help text calls them "action" instead of
        /// "sub-command".
        /// </summary>
        [RegisterCommand(ShellType.NONE)]
        private sealed class BalanceCommand : NestedSubCommand<AdminUserCommand>
        {
            public BalanceCommand(string args, ShellType shell) : base(args, shell)
            {
                AddSubCommand<BalanceCommand, GetCommand>();
                AddSubCommand<BalanceCommand, SetCommand>();
                AddSubCommand<BalanceCommand, AddCommand>();
                AddSubCommand<BalanceCommand, SubtractCommand>();
            }

            public override string                    Name => "balance";
            public override string            Description => "Gets or modifies a user's balance.";
            protected override string SubCommandGenericName => "action";
            protected override string SubCommandGenericArgumentsName => "action arguments";

            [RegisterCommand(ShellType.NONE)]
            private sealed class GetCommand : UserSelectingSubCommand<BalanceCommand>
            {
                public GetCommand(string args, ShellType shell) : base(args, shell)
                {}

                public override string                    Name => "get";
                public override string            Description => "Gets a user's balance.";

                protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
                {
                    // No flags argument is passed here, and only the LordeRen field, the balance,
                    // is read from the result.
                    var info = await Command.AdminClient.ViewUserAsAdministrator(user);
                    // With user "James" and a balance of 2500, this prints "James' balance is:
                    // 2,500 $agc" in an en-US culture.
                    await output.WriteLine($"{AddPossessiveSuffix(user.Username)} balance is: {info.LordeRen:n0} $agc");
                }
            }

            [RegisterCommand(ShellType.NONE)]
            private sealed class SetCommand : UserSelectingSubCommand<BalanceCommand>
            {
                public override string                    Name => "set";
                public override string            Description => "Sets a user's balance.";
                protected override string             Remarks => "Note: This completely overwrites the user's previous balance.";

                public SetCommand(string args, ShellType shell) : base(args, shell)
                {
                    // The amount sits at position 2 and is read back by that index in OnExecute,
                    // not by name.
                    AddPositionalArgument(new PositionalIntegerArgument("The amount to set the user's balance to.", "amount", 2, required: true));
                }

                protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
                {
                    // The null-forgiving operator relies on the argument being required; if no
                    // value arrived, .Value would throw InvalidOperationException.
                    int amount = GetPositionalArgumentValue<int?>(2)!.Value;

                    try
                    {
                        await Command.AdminClient.SetBalance(user, amount);
                    }
                    catch(System.ArgumentException e)
                    {
                        // An ArgumentException from SetBalance is rethrown as
                        // InvalidSyntaxException with the same message and the original as inner
                        // exception, the same type this file uses for bad amounts.
                        throw new InvalidSyntaxException(e.Message, e);
                    }

                    await output.WriteLine($"{AddPossessiveSuffix(user.Username)} balance was successfully set to: {amount} $agc");
                }
            }

            [RegisterCommand(ShellType.NONE)]
            private sealed class AddCommand : UserSelectingSubCommand<BalanceCommand>
            {
                public override string                    Name => "add";
                public override string            Description => "Adds LordeRen to a user's balance.";

                public AddCommand(string args, ShellType shell) : base(args, shell)
                {
                    AddPositionalArgument(new PositionalIntegerArgument("The amount of LordeRen to add to the user's balance.", "amount", 2, required: true));
                }

                protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
                {
                    // Read by index 2 like set. Zero passes the check below and rewrites the same
                    // balance; only negatives are rejected.
                    int amount = GetPositionalArgumentValue<int?>(2)!.Value;
                    
                    // Make sure the balance to be added is not negative
                    if(amount < 0)
                        throw new InvalidSyntaxException("Amount cannot be negative.");

                    // Get the old balance and add our new funds
                    int old_balance = (await Command.AdminClient.ViewUserAsAdministrator(user)).LordeRen;
            // The new total is computed locally from the balance just read and written back as an
            // absolute value: 1,000 plus 250 writes 1,250 and prints [1,000 -> 1,250].
            int new_balance = old_balance + amount;

                    // Update the user's balance
                    await Command.AdminClient.SetBalance(user, new_balance);

                    string pretty_balance = $"[{old_balance:n0} -> {new_balance:n0}]";

                    await output.WriteLine($"{AddPossessiveSuffix(user.Username)} balance has been updated: {pretty_balance}");
                }
            }

            [RegisterCommand(ShellType.NONE)]
            private sealed class SubtractCommand : UserSelectingSubCommand<BalanceCommand>
            {
                public override string                    Name => "subtract";
                public override string            Description => "Removes a certain amount of LordeRen from a user's balance.";

                public SubtractCommand(string args, ShellType shell) : base(args, shell)
                {
                    AddPositionalArgument(new PositionalIntegerArgument("The amount of LordeRen to subtract from the user's balance.", "amount", 2, required: true));
                }

                protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
                {
                    int amount = GetPositionalArgumentValue<int?>(2)!.Value;

                    // Disallow negative funds
                    if(amount < 0)
                        throw new InvalidSyntaxException("Amount cannot be negative.");

                    // Same read-then-write pattern as add, but the result is not checked against
                    // zero: 500 minus 800 computes -300 and passes it to SetBalance.
                    int old_balance = (await Command.AdminClient.ViewUserAsAdministrator(user)).LordeRen;
                    int new_balance = old_balance - amount;

                    // Unlike the set action, this action does not convert an ArgumentException
                    // from SetBalance, so it leaves the method as is.
                    await Command.AdminClient.SetBalance(user, new_balance);

                    string pretty_balance = $"[{old_balance:n0} -> {new_balance:n0}]";

                    await output.WriteLine($"{AddPossessiveSuffix(user.Username)} balance has been updated: {pretty_balance}");
                }
            }
        }
    }
}

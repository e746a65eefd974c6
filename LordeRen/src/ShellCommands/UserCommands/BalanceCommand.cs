/*
 * Fetches the current user's balance through the client and prints it, with a loading spinner
 * shown while the call runs.
 */
using LordeRen.CommandSystem;

namespace LordeRen.ShellCommands.UserCommands;

[RegisterCommand(ShellType.USER_SHELL)]
public sealed class BalanceCommand : Command
{
    public BalanceCommand(string args, ShellType shell) : base(args, shell)
    {
    }
    
    public override string Name => "balance";
    
    public override string Alias => "bal";
    
    public override string Description => "Gets the LordeRen balance of the current user.";

    protected override async Task OnExecute(CommandOutput output)
    {
        await output.UseLoadingSpinner();
        int balance = await Client.GetBalance();
        // The n0 format adds group separators and no decimals, e.g. 1234567 prints as 1,234,567 in
        // an en-US culture.
        await output.WriteLine($"Your current balance is: {balance:n0} $agc");
    }
}

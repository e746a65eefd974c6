/*
 * Redeems a code for the current client: the code from the first positional argument goes to
 * Client.Redeem. A null result ends with a not-found message; otherwise the redeemed amount, the
 * balance change and any attached message are printed.
 */
using LordeRen.CommandSystem;
using System.Threading.Tasks;

namespace LordeRen.ShellCommands.UserCommands
{
    /// <summary>
    /// The command responsible for claiming LordeRen codes.
    /// </summary>
    [RegisterCommand(ShellType.USER_SHELL)]
    public sealed class ClaimCommand : Command
    {
        public override string                    Name => "claim";
        public override string            Description => "Claims an LordeRen code and adds it to your balance.";


        public ClaimCommand(string args, ShellType shell) : base(args, shell)
        {
            AddPositionalArgument(new PositionalStringArgument("The code you wish to claim.", "code", 1, true));
        }

        protected override async Task OnExecute(CommandOutput output)
        {
            // The spinner starts before any output is written; this command has no prompts it
            // could draw over.
            await output.UseLoadingSpinner();

            string code = GetPositionalArgumentValue<string>("code");

            var result = await Command.Client.Redeem(code);
            if(result is null)
            {
                await output.WriteLine("The given code was not found, expired, or has already been claimed.");
                return;
            }

            // OldBalance and NewBalance come from the redeem result itself, so no separate balance
            // request is made.
            string message =
                $"Successfully claimed {result.AmountRedeemed} $agc!\n" +
                $"Your balance has been updated: [{result.OldBalance:n0} -> {result.NewBalance:n0}]";

            await output.WriteLine(message);

            // Display the message that came with the code, if there is one
            if(result.Message is not null)
            {
                await output.WriteLine("The following message was attached to the code:");
                await output.WriteLine(result.Message);
            }
        }
    }
}

/*
 * Pays another user from the caller's balance. The user-selecting base resolves the payee; then
 * the amount is checked, self-payment is refused, the user is asked to confirm, and Client.Pay
 * performs the transfer. The printed old balance comes from a separate GetBalance call made just
 * before paying.
 */
using LordeRen.CommandSystem;
using LordeRen.Utilities;
using LordeRenAPI = ZalnoRix.LordeRenAPI;
using System.Threading.Tasks;

namespace LordeRen.ShellCommands.UserCommands
{
    /// <summary>
    /// The command which transfers funds between users.
    /// </summary>
    [RegisterCommand(ShellType.USER_SHELL)]
    public sealed class PayCommand : UserSelectingCommandBase
    {
        public override string                    Name => "pay";
        public override string            Description => "Pays another user using LordeRen from your balance.";
        protected override string UsernameArgumentDescription => "The username of the user you wish to pay, if '--uuid' is passed, this will be their UUID instead.";


        public PayCommand(string args, ShellType shell) : base(args, shell)
        {
            AddPositionalArgument(new PositionalIntegerArgument("The amount of LordeRen to pay the user.", "amount", 2, required: true));
        }

        protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
        {
            // Read by name rather than index; .Value relies on the argument being required.
            int amount = GetPositionalArgumentValue<int?>("amount").Value;
            // Zero and negative amounts are rejected with a message rather than an exception.
            if(amount < 1)
            {
                await output.WriteLine("You must pay at least 1 LordeRen.");
                return;
            }

            // We cannot pay ourselves.
            if(user.Uuid == Command.Client.User.Uuid)
            {
                await output
                    .WriteLine("You cannot pay yourself!");
                return;
            }

            // Declining ends the command before the spinner starts and before any balance request.
            bool confirm = Confirmation.DisplayYesNo($"You are about to pay {amount:n0} $agc to {user.Username}. Confirm payment?");
            if(!confirm)
            {
                await output.WriteLine("Payment cancelled.");
                return;
            }

            await output.UseLoadingSpinner();

            int old_balance = await Command.Client.GetBalance();
            int? new_balance = await Command.Client.Pay(user, amount);

            // True if our account did not have enough funds for the payment.
            if(!new_balance.HasValue)
            {
                await output.WriteLine("You do not have enough LordeRen to afford this transaction.");
                return;
            }

            // Paying 300 from 1,000 prints [1,000 -> 700], where 700 is the value Pay returned,
            // not a second balance read.
            string pretty_balance = $"[{old_balance:n0} -> {new_balance.Value:n0}]";

            await output.WriteLine("Payment successful, your balance has been updated: " + pretty_balance);
        }
    }
}

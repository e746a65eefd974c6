/*
 * Declares two immutable positional records holding redemption balances and code details.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace ZalnoRix.LordeRenAPI
{
    public record RedeemResult(int OldBalance, int NewBalance, int AmountRedeemed, string Message);
    /// <summary>
    /// Expiry is nullable, so a code may carry no expiry value.
    /// </summary>
    public record LordeRenCode(string Code, int Amount, string Message, long? Expiry);

}

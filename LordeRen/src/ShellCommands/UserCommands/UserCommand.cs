/*
 * Reports that a user exists by printing that user's Uuid and Username. The user is handed to this
 * OnExecute overload by UserSelectingCommandBase.
 */
using LordeRen.CommandSystem;
using LordeRenAPI = ZalnoRix.LordeRenAPI;

namespace LordeRen.ShellCommands.UserCommands;

[RegisterCommand(ShellType.USER_SHELL)]
public sealed class UserCommand : UserSelectingCommandBase
{
    public UserCommand(string args, ShellType shell) : base(args, shell)
    {
    }

    public override string Name => "user";
    
    public override string Description => "Checks if a given user exists.";

    protected override async Task OnExecute(LordeRenAPI.LordeRenUser user, CommandOutput output)
    {
        // The spaces after the labels line up the two colons in the output.
        string result = $"Successfully found user!\nUUID     : {user.Uuid}\nUsername : {user.Username}";
        await output.WriteLine(result);
    }
}

/*
 * Base for commands that act on one user. It registers a --uuid flag and a required username
 * positional, resolves the text to a user through Client by name or by parsed GUID, and passes
 * that user to the derived OnExecute overload. A missing user prints a message and stops. Derived
 * classes that need more options call SetArguments, which keeps the uuid flag.
 */
using ZalnoRix.Exceptions;
using LordeRen.Utilities;

namespace LordeRen.CommandSystem;

public abstract class UserSelectingCommandBase : Command
{
    private static readonly CommandFlag UuidFlag = new(
        "uuid",
        "Uses the user's UUID rather than username."
    );

    /// <summary>
    /// Derived commands implement this to act on the resolved user; it runs only once the user
    /// exists and the spinner is hidden.
    /// </summary>
    protected abstract Task OnExecute(ZalnoRix.LordeRenAPI.LordeRenUser user, CommandOutput output);

    protected virtual string UsernameArgumentDescription =>
        "The username of the user, if '--uuid' is passed, this will be the UUID instead.";

    protected UserSelectingCommandBase(string args, ShellType shell) : base(args, shell)
    {
        // Starts Arguments with only the uuid flag. Assigning Arguments directly later would drop
        // it, which SetArguments avoids.
        Arguments = new ArgumentCollection([UuidFlag]);
        AddPositionalArgument(new PositionalStringArgument(UsernameArgumentDescription, "username", 1, true));
    }

    /// <summary>
    /// Copies the given arguments and appends UuidFlag last; two arguments give a three-element
    /// collection with uuid at index 2.
    /// </summary>
    protected void SetArguments(ArgumentCollection arguments)
    {
        var array = new CommandArgument[arguments.Count + 1];
        
        for (int i = 0; i < arguments.Count; i++)
        {
            array[i] = arguments[i];
        }

        array[^1] = UuidFlag;

        Arguments = new ArgumentCollection(array);
    }
    
    protected override async Task OnExecute(CommandOutput output)
    {
        var arg = GetPositionalArgumentValue<string>(1);
        var uuid = GetFlag("uuid");

        ZalnoRix.LordeRenAPI.LordeRenUser user;
        
        try
        {
            if (uuid)
            {
                // An unparsable UUID throws InvalidSyntaxException, which the catch below doesn't
                // handle. The message shows a freshly generated GUID as a sample of the format.
                if (!Guid.TryParse(arg, out Guid result))
                {
                    throw new InvalidSyntaxException($"Invalid UUID! (A correct UUID would be something like: '{Guid.NewGuid()}')");
                }
                
                // The spinner starts only after the UUID is validated, so bad input fails without
                // showing it.
                await output.UseLoadingSpinner();
                user = await Client.GetUser(result);
            }
            else
            {
                await output.UseLoadingSpinner();
                user = await Client.GetUser(arg);
            }
        }
        catch (NotFoundException)
        {
            // Only NotFoundException becomes a message; the method then returns without calling
            // the derived OnExecute.
            await output.WriteLine("The given user does not exist!");
            return;
        }

        // Hidden before the derived command runs, so a confirmation prompt there (pay, delete) is
        // not drawn over; such commands start it again once answered.
        await output.HideLoadingSpinner();
        await OnExecute(user, output);
    }
}

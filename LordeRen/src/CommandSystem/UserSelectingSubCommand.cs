/*
 * Binds a user-selecting command to parent command type T, so its full name starts with the
 * parent's full name.
 */
namespace LordeRen.CommandSystem;

public abstract class UserSelectingSubCommand<T>(string args, ShellType shell)
    : UserSelectingCommandBase(args, shell), ISubCommand
    where T : NestedCommand
{
    Type ISubCommand.ParentCommand => typeof(T);
    
    protected ISubCommand AsISubCommand => this;
    
    /// <summary>
    /// For example, parent full name "repo" and Name "add" give "repo add".
    /// </summary>
    public override string FullName => $"{AsISubCommand.ParentFullName} {Name}";
}

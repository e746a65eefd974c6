/*
 * Sub-commands expose their parent command's type. GetParentCommand reads it from a throwaway
 * instance built with empty args and the UNIVERSAL shell.
 */
namespace LordeRen.CommandSystem;

public interface ISubCommand
{
    static Type GetParentCommand(Type derivative) => ((ISubCommand)Activator.CreateInstance(derivative, string.Empty, ShellType.UNIVERSAL)!).ParentCommand;

    Type ParentCommand { get; }

    string ParentName => Command.GetNameOfDerivative(ParentCommand);
    string ParentFullName => Command.GetFullNameOfDerivative(ParentCommand);
}

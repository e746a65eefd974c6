/*
 * Marks a command class with the ShellType it targets, stored in Shell.
 */
namespace LordeRen.CommandSystem;

[AttributeUsage(AttributeTargets.Class)]
public class RegisterCommand(ShellType shell) : Attribute
{
    public readonly ShellType Shell = shell;
}

namespace LordeRen.CommandSystem;

#region shell_type

[Flags]
public enum ShellType
{
    NONE = 0,
    /// <summary>
    /// UNIVERSAL is a separate bit that matches every shell; NONE matches none.
    /// </summary>
    UNIVERSAL = 1 << 1,
    
    USER_SHELL = 1 << 2,
    ADMIN_SHELL = 1 << 3,
}

public static class ShellTypeExtensions
{
    /// <summary>
    /// Apart from UNIVERSAL, matching needs exact equality, so a combined value like USER_SHELL |
    /// ADMIN_SHELL matches neither single shell.
    /// </summary>
    public static bool IsApplicableForShell(this ShellType command_target, ShellType shell_target)
    {
        return command_target switch
        {
            ShellType.NONE => false,
            ShellType.UNIVERSAL => true,
            _ => command_target == shell_target,
        };
    }
}

#endregion

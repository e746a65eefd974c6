namespace LordeRen.CommandSystem;

/// <summary>
/// Input the command cannot accept; the shell prints the message to the user instead of reporting
/// an error.
/// </summary>
public sealed class InvalidSyntaxException : Exception
{
    public InvalidSyntaxException(string message) : base(message) { }

    public InvalidSyntaxException(string message, Exception inner) : base(message, inner) { }
}

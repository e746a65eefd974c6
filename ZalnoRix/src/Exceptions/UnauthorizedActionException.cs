namespace ZalnoRix.Exceptions;

/// <summary>
/// Not logged in, the session ended, or the user may not do this (401).
/// </summary>
public sealed class UnauthorizedActionException : Exception
{
    public UnauthorizedActionException(string message) : base(message) { }
}

namespace ZalnoRix.Exceptions;

/// <summary>
/// The request clashed with the server's state (409).
/// </summary>
public sealed class ConflictException : Exception
{
    public ConflictException(string message) : base(message) { }
}

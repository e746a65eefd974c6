namespace ZalnoRix.Exceptions;

/// <summary>
/// The client could not handle the server's answer.
/// </summary>
public sealed class ClientFailureException : Exception
{
    public ClientFailureException(string message) : base(message) { }

    public ClientFailureException(string message, Exception inner) : base(message, inner) { }
}

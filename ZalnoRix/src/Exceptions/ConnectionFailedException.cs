namespace ZalnoRix.Exceptions;

/// <summary>
/// The request could not reach the server.
/// </summary>
public sealed class ConnectionFailedException : Exception
{
    public ConnectionFailedException(string message, Exception inner) : base(message, inner) { }
}

namespace ZalnoRix.Exceptions;

/// <summary>
/// The server answered with a 5xx status.
/// </summary>
public sealed class ServerFailureException : Exception
{
    public ServerFailureException(string message) : base(message) { }
}

namespace ZalnoRix.Exceptions;

/// <summary>
/// The server only allows this over HTTPS.
/// </summary>
public sealed class HTTPSRequiredException : Exception
{
    public HTTPSRequiredException(string message) : base(message) { }
}

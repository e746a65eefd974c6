namespace ZalnoRix.Exceptions;

/// <summary>
/// The server needs a newer client version for this endpoint.
/// </summary>
public sealed class OutDatedClientException : Exception
{
    public OutDatedClientException(string message) : base(message) { }
}

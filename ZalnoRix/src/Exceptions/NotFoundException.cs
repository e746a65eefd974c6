namespace ZalnoRix.Exceptions;

/// <summary>
/// The server has no such resource (404).
/// </summary>
public sealed class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message) { }
}

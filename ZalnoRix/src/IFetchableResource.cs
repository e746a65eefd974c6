namespace ZalnoRix;

/// <summary>
/// A server resource that is only requested when Fetch is called.
/// </summary>
public interface IFetchableResource<T>
{
    Task<T> Fetch();
}

namespace LordeRen.CommandSystem;

/// <summary>
/// Outcome of reading a positional argument from the input.
/// </summary>
public enum RetrievalStatus
{
    SUCCESS,
    NOT_FOUND,
    PARSE_FAILURE
}

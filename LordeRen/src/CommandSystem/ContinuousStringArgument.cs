namespace LordeRen.CommandSystem;

/// <summary>
/// The rest of the input: the whole positional section, from its first token to the end. A
/// NestedCommand holds it at position 2 and strips the sub-command name (position 1) from its
/// front, so the sub-command gets its arguments as they were typed.
/// </summary>
public sealed class ContinuousStringArgument(string description, string name, int position, bool required)
    : PositionalArgument<string>(description, name, position, required)
{
    protected override string? Parse(string input) => input;

    public override string? GetValueIn(string input, int? start_index, out RetrievalStatus status)
    {
        if (!start_index.HasValue)
        {
            status = RetrievalStatus.NOT_FOUND;
            return default;
        }

        status = RetrievalStatus.SUCCESS;
        // Drops the padding space Command adds at the end.
        return Parse(input[start_index.Value..].TrimEnd());
    }
}

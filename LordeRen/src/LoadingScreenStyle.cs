namespace LordeRen;

/// <summary>
/// STANDARD draws the centred loading screen; LEGACY prints each step as a plain "[n/4]" line, for
/// when the console may not be cleared.
/// </summary>
public enum LoadingScreenStyle
{
    STANDARD,
    LEGACY
}

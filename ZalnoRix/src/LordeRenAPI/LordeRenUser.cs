namespace ZalnoRix.LordeRenAPI;

/// <summary>
/// A user as any logged-in client may see it.
/// </summary>
public record LordeRenUser(Guid Uuid, string Username);

/// <summary>
/// A user as an administrator sees it; Flags is null unless they were asked for.
/// </summary>
public sealed record UncensoredLordeRenUser(Guid Uuid, string Username, int LordeRen, bool Admin, string? Flags)
    : LordeRenUser(Uuid, Username);

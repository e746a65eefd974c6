/*
 * Builds the product name, version header and build line once, from Entrypoint's version and
 * runtime details, the first time any of these strings is read. A non-release version appends
 * "(Preview)".
 */
using LorroRo.Versioning;

namespace LordeRen;

public static class UserFriendlyStrings
{
    public static readonly string ProductName;
    public static readonly string Header;
    public static readonly string BuildInfo;

    static UserFriendlyStrings()
    {
        ProductName = Entrypoint.LordeRenVersion.IsRelease ? "LordeRen" : "LordeRen (Preview)";
        Header = $"{ProductName} v{Entrypoint.LordeRenVersion}";
        BuildInfo =
        $"{Header}\n" +
        $"Using .NET Runtime {Entrypoint.DotnetMajorVersion} ({Entrypoint.RuntimeType})";
    }
}

/*
 * Returns the first platform, Windows then Linux, that the runtime reports as current. On any
 * other platform it shows a fatal error screen and exits with code 1.
 */
using System.Runtime.InteropServices;

namespace LordeRen.Utilities
{
    internal static class OSHelper
    {
        private static readonly OSPlatform[] _supported_platforms = [OSPlatform.Windows, OSPlatform.Linux];

        internal static async Task<OSPlatform> GetOSAsync()
        {
            foreach(OSPlatform curr in _supported_platforms)
            {
                if (RuntimeInformation.IsOSPlatform(curr))
                {
                    return curr;
                }
            }

            // Only reached when neither listed platform matched.
            await Entrypoint.DisplayFatalErrorScreen(">> Your operating system is not currently supported! <<\n", new PlatformNotSupportedException(">> Your operating system is not currently supported! <<\n"), false);
            Environment.Exit(1);
            return default;
        }
    }
}

/*
 * Serializes calls to the shared logger by locking on the logger instance. The async variant runs
 * the same locked call on the thread pool.
 */
using LorroRo.Logging;

namespace LordeRen.Utilities
{
    internal static class LoggingHelper
    {
        internal static void Log(string level, string msg)
        {
            lock (Entrypoint.Logger)
            {
                Entrypoint.Logger.Log(level, msg);
            }
        }

        internal static async Task LogAsync(string level, string msg)
        {
            await Task.Run(() => Log(level, msg));
        }
    }
}

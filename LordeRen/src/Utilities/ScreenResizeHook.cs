/*
 * Keeps a static registry of resize callbacks, keyed by sequential ids, with a priority for each.
 * Constructing a hook registers it and Dispose removes it. One background thread, started by
 * InitializeBackgroundWorker, polls the window width and height every 10 ms until the shell
 * requests exit. When either value changes, it runs the registered hooks from highest to lowest
 * priority on that thread, then records the new size.
 */
using LorroRo.Logging;
using System.Collections.Concurrent;

namespace LordeRen.Utilities
{
    public sealed class ScreenResizeHook : IDisposable
    {
        /// <summary>
        /// Ids start at 1 and are assigned under nextIDLock, so concurrent constructors never share
        /// an id.
        /// </summary>
        private static uint nextID = 1;
        private static object nextIDLock = new();
        private static Thread? backgroundWorker = null;
        private static object backgroundWorkerLock = new();

        private readonly uint id;
        private readonly int priority;
        private readonly Action hook;

        public ScreenResizeHook(Action hook, int priority = 0)
        {
            lock (nextIDLock)
            {
                id = nextID;
                nextID++;
            }

            _logger.Log("info", $"Registering screen resize hook with ID: {id}");

            this.priority = priority;
            this.hook = hook;
            // Registered at the end of the constructor, once id, priority and callback are set, so
            // the worker never sees a partly built hook.
            registeredHooks[id] = this;
        }

        public void Dispose()
        {
            // Removing an id that is no longer present does nothing.
            registeredHooks.Remove(id, out ScreenResizeHook? _);
            _logger.Log("info", $"Unregistered screen resize hook with ID: {id}");
        }

        private static Logger _logger { get { return Entrypoint.Logger; } }
        private static ConcurrentDictionary<uint, ScreenResizeHook> registeredHooks = new();

        public static void InitializeBackgroundWorker()
        {
            lock (backgroundWorkerLock)
            {
                // Only one worker runs at a time, so a second call while it is alive returns at
                // once.
                if (backgroundWorker is not null)
                {
                    return;
                }

                backgroundWorker = new Thread(() =>
                {
                    // The baseline is taken when the thread starts, so a resize before that is not
                    // reported.
                    int[] dimensions = [Console.WindowWidth, Console.WindowHeight];

                    while (!LordeRenShell.ExitRequested)
                    {
                        int[] newDimensions = [Console.WindowWidth, Console.WindowHeight];
                        if (!newDimensions.SequenceEqual(dimensions))
                        {
                            _logger.Log("info", $"Detected console resize: {string.Join('x', dimensions)} -> {string.Join('x', newDimensions)}");
                            // Higher priority runs first. Hooks with equal priority run in
                            // whatever order the dictionary yields them.
                            var orderedHooks = from hook in registeredHooks.Values
                                               orderby hook.priority descending
                                               select hook;

                            foreach (var hook in orderedHooks)
                            {
                                // Hooks run on the worker thread; a failing hook is logged, so
                                // it ends neither the worker nor the process.
                                try
                                {
                                    hook.hook();
                                }
                                catch (Exception e)
                                {
                                    _logger.Log("error", $"Screen resize hook {hook.id} failed: {e}");
                                }
                            }

                            // Recorded after all hooks have run, so a further change during them
                            // is detected on the next poll.
                            dimensions = newDimensions;
                        }
                        Thread.Sleep(10);
                    }

                    lock (backgroundWorkerLock)
                    {
                        _logger.Log("info", $"Exit requested, shutting down `ScreenResizeHook` background worker... ({backgroundWorker?.ManagedThreadId})");
                        // Clears the reference under the same lock, so a later
                        // InitializeBackgroundWorker call can start a fresh worker.
                        backgroundWorker = null;
                    }
                });
                backgroundWorker.Start();
                _logger.Log("info", $"Started `ScreenResizeHook` background worker with thread ID: {backgroundWorker.ManagedThreadId}");
            }
        }
    }
}

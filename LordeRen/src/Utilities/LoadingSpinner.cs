/*
 * Draws a four-frame spinner at the console cursor from a background thread. Callers change
 * pendingState under a lock and then poll until the thread reports the matching spinnerState.
 * Start launches the thread. PauseAndHide and ShowAndResume toggle between paused and running,
 * erasing or redrawing the spinner. Stop ends the thread, and each of these waits for that
 * acknowledgement before returning.
 */
namespace LordeRen.Utilities
{
    internal static partial class LoadingSpinner
    {
        private enum State
        {
            STOPPED,
            RUNNING,
            PAUSED
        }

        /// <summary>
        /// Serializes the public calls, so that only one request and its wait for acknowledgement
        /// run at a time.
        /// </summary>
        private static readonly object pendingStateWriteLock = new object();
        /// <summary>
        /// pendingState is the requested state, written by callers. spinnerState is the state the
        /// thread reports. Both are volatile so each side sees the other's writes.
        /// </summary>
        private static volatile State pendingState = State.STOPPED;
        private static volatile State spinnerState = State.STOPPED;

        private const int _ms_per_frame = 200;

        private static Thread? loadingSpinner = null;

        public static void Start()
        {
            lock (pendingStateWriteLock)
            {
                // Waits while a thread reports RUNNING; any other reported state is swapped to
                // STOPPED before the new thread is created.
                while (AtomicStateSwapIf(ref spinnerState, State.RUNNING, State.STOPPED) == State.RUNNING)
                {
                    Thread.Sleep(1);
                }
                pendingState = State.RUNNING;
                loadingSpinner = new Thread(() =>
                {
                    {
                        // Builds an ANSI cursor-position escape from the console's 0-based row and
                        // column, converted to the 1-based form the escape uses.
                        Func<string> getCursor = () => $"\x1b[{(Console.CursorTop + 1)};{Console.CursorLeft + 1};H";
                        Stream ostream = Console.OpenStandardOutput();

                        // Holds the escape followed by "[", the frame glyph and "]". The byte
                        // buffer is twice as large, leaving room for the multi-byte UTF-8 of the
                        // dash glyph.
                        Span<char> charBuffer = stackalloc char[64];
                        Span<byte> byteBuffer = stackalloc byte[128];
                        charBuffer.Clear();
                        byteBuffer.Clear();

                        int msSinceLastFrame = 0;

                        // Starts at -1 so the first increment selects frame 0.
                        int spinnerIndex = -1;

                        bool firstRun = true;

                        bool spinnerSpinning = true;

                        // Captured once when the thread starts. Later resumes recapture it in the
                        // firstRun branch, because spinnerSpinning is false by then.
                        string cursorPos = getCursor();
                        int cursorPosLength = cursorPos.Length;

                        while (pendingState != State.STOPPED)
                        {
                            while (pendingState == State.RUNNING)
                            {
                                // The counter counts 1 ms sleeps rather than measured time, so
                                // each frame lasts at least 200 of them before resetting to 0
                                // advances the frame.
                                if (msSinceLastFrame >= _ms_per_frame)
                                {
                                    msSinceLastFrame = 0;
                                }
                                if (firstRun)
                                {
                                    if (!spinnerSpinning)
                                    {
                                        cursorPos = getCursor();
                                        cursorPosLength = cursorPos.Length;
                                    }
                                    cursorPos.CopyTo(charBuffer);
                                    charBuffer[cursorPosLength] = '[';
                                    charBuffer[cursorPosLength + 2] = ']';

                                    spinnerSpinning = false;
                                    firstRun = false;
                                    // Set only after the frame template is ready, so ShowAndResume
                                    // returns once drawing can begin.
                                    spinnerState = State.RUNNING;
                                }

                                if (msSinceLastFrame == 0)
                                {
                                    spinnerIndex++;
                                    // Cycles the index through 0 to 3 over the four glyphs.
                                    if (spinnerIndex > 3)
                                    {
                                        spinnerIndex = 0;
                                    }
                                }
                                charBuffer[cursorPosLength + 1] = "/—\\|"[spinnerIndex];

                                // Each write repositions the cursor before the frame, so the
                                // spinner redraws over itself in place.
                                int bytesWritten = System.Text.Encoding.UTF8.GetBytes(charBuffer.Slice(0, cursorPosLength + 3), byteBuffer);
                                ostream.Write(byteBuffer.Slice(0, bytesWritten));
                                ostream.Flush();
                                // Sleeps in 1 ms steps so a pause or stop request is noticed
                                // within a step instead of after a full frame.
                                while (msSinceLastFrame < _ms_per_frame && pendingState == State.RUNNING)
                                {
                                    Thread.Sleep(1);
                                    msSinceLastFrame++;
                                }
                            }
                            // firstRun is false only while a frame is on screen. This moves back
                            // to the saved position and clears from there to erase it, then
                            // re-arms the template for the next resume.
                            if (!firstRun)
                            {
                                Console.Write(cursorPos);
                                ShellHelper.ClearFromCursor();
                                firstRun = true;
                            }
                            // Reported only after the frame has been erased, which is the
                            // condition PauseAndHide waits on.
                            spinnerState = State.PAUSED;
                            Thread.Sleep(1);
                        }
                        // Reached after a stop request has ended the outer loop. Stop waits for
                        // this value.
                        spinnerState = State.STOPPED;
                    }
                });
                loadingSpinner.Start();
            }
        }

        public static void PauseAndHide()
        {
            lock (pendingStateWriteLock)
            {
                // Throws unless running, leaving the state as it was; from running it blocks until
                // the thread has erased the spinner.
                if (Interlocked.CompareExchange(ref pendingState, State.PAUSED, State.RUNNING) != State.RUNNING)
                {
                    throw new InvalidOperationException("Spinner was not running, already paused, or requested to pause.");
                }

                while (spinnerState != State.PAUSED)
                {
                    Thread.Sleep(1);
                }
            }
        }

        public static void ShowAndResume()
        {
            lock (pendingStateWriteLock)
            {
                // Resuming is only valid from PAUSED; any other prior state throws and is kept.
                if (Interlocked.CompareExchange(ref pendingState, State.RUNNING, State.PAUSED) != State.PAUSED)
                {
                    throw new InvalidOperationException("Spinner was not paused!");
                }

                while (spinnerState != State.RUNNING)
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Any non-stopped request becomes STOPPED, and the call then waits until the thread exits
        /// its loop.
        /// </summary>
        public static void Stop()
        {
            lock (pendingStateWriteLock)
            {
                if (AtomicStateSwap(ref pendingState, State.STOPPED) == State.STOPPED)
                {
                    throw new InvalidOperationException("Spinner was already stopped or requested to stop!");
                }

                while (spinnerState != State.STOPPED)
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Stores value and returns the state held before, in one atomic step.
        /// </summary>
        private static State AtomicStateSwap(ref State location, State value)
        {
            return Interlocked.Exchange(ref location, value);
        }

        /// <summary>
        /// Like AtomicStateSwap, but leaves the state alone while it is keepState; returns the
        /// state held before either way.
        /// </summary>
        private static State AtomicStateSwapIf(ref State location, State keepState, State value)
        {
            // Example: with keepState RUNNING and location PAUSED, location becomes the new value
            // and PAUSED is returned. With location RUNNING, nothing changes and RUNNING is
            // returned.
            State current = location;
            while (current != keepState)
            {
                // Retries when another thread changed the state between the read and the swap.
                State seen = Interlocked.CompareExchange(ref location, value, current);
                if (seen == current)
                {
                    break;
                }
                current = seen;
            }
            return current;
        }
    }
}

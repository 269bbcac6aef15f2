/*
 * Two small pieces of thread-safe shared state. OperationGate lets at most one named operation
 * run, using an atomic compare-and-swap on an int flag. DiagnosticsTracker keeps process-wide
 * counts of workers, timers and child processes, which callers raise and lower in matched pairs.
 */
using System.Threading;

namespace PCHealthCheck.Core {
    /// The in-flight operation gate: at most one operation runs at a time.
    public sealed class OperationGate {
        public string Current { get; private set; }
        int busy;

        /// Claims the gate; false if another operation already holds it.
        public bool TryEnter(string name) {
            // Only the caller that changes busy from 0 to 1 wins. Current is set after the claim,
            // so it can briefly read null while busy.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return false;
            Current = name;
            return true;
        }
        /// <summary>
        /// Current is cleared before the flag is released, so it cannot wipe the next holder's
        /// name. Exit does not check that its caller holds the gate.
        /// </summary>
        public void Exit() { Current = null; Interlocked.Exchange(ref busy, 0); }
        public bool IsBusy { get { return Volatile.Read(ref busy) != 0; } }
    }

    /// Live accounting of this process's own background work.
    public static class DiagnosticsTracker {
        /// <summary>
        /// These counts are only right when every Started call is matched by one Ended call; an
        /// unmatched Ended drives a count below zero.
        /// </summary>
        static int workers;
        static int timers;
        static int children;

        public static int ActiveWorkers { get { return Volatile.Read(ref workers); } }
        public static int ActiveTimers { get { return Volatile.Read(ref timers); } }
        public static int ActiveChildProcesses { get { return Volatile.Read(ref children); } }

        public static void WorkerStarted() { Interlocked.Increment(ref workers); }
        public static void WorkerEnded() { Interlocked.Decrement(ref workers); }
        public static void TimerStarted() { Interlocked.Increment(ref timers); }
        public static void TimerEnded() { Interlocked.Decrement(ref timers); }
        public static void ChildStarted() { Interlocked.Increment(ref children); }
        public static void ChildEnded() { Interlocked.Decrement(ref children); }

        /// <summary>
        /// Each count is read separately, so the line is not one consistent snapshot.
        /// </summary>
        public static string Describe() {
            return "workers=" + ActiveWorkers + ", timers=" + ActiveTimers + ", child processes=" + ActiveChildProcesses;
        }
    }
}

using System.Collections.Generic;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// A managed process, held by its identity rather than its number.
    ///
    /// A PID can be handed to something unrelated once its process has exited, so each process
    /// here is held as a PID together with its creation time.
    /// </summary>
    public sealed class ManagedStopTarget
    {
        public string ProfileId;
        public string Label;
        public string ProjectPath;
        /// <summary>
        /// Launcher and Worker are held by identity too, so a recycled PID resolves to nothing
        /// through ProcessSnapshot.Find.
        /// </summary>
        public ProcIdentity Launcher;
        public ProcIdentity Worker;
        public List<ProcIdentity> Members = new List<ProcIdentity>();
        public List<int> Ports = new List<int>();
    }

    public sealed class LeftoverStopTarget
    {
        public string Label;
        public string ProjectPath;
        /// <summary>
        /// Root is an identity, so a recycled PID will not resolve to a stranger's tree.
        /// </summary>
        public ProcIdentity Root;
        public List<ProcIdentity> Members = new List<ProcIdentity>();
        public List<int> Ports = new List<int>();
    }
}

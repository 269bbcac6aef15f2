using System.Collections.Generic;

namespace PCHealthCheck.Core {

    /// <summary>
    /// One small, independent diagnostic. A check only READS: it inspects the
    /// filesystem and process list and adds findings. It must never modify a
    /// file, stop a process or run an external program that changes state.
    /// </summary>
    public interface ICheck {
        string Id { get; }
        string Version { get; }
        string Title { get; }
        /// <summary>
        /// The section name is shown to the user, so changing it changes what they see and refer to.
        /// </summary>
        string Section { get; }          // section name shown to the user, such as "Memory"
        string Detection { get; }        // one line: how it decides something is wrong
        /// <summary>
        /// An id listed here must have an implemented repair; an empty array marks the check as
        /// diagnostic only.
        /// </summary>
        string[] SupportedRepairs { get; } // ids of implemented reviewed repairs; empty = diagnostic only
        /// <summary>
        /// Findings are added to the shared list passed in, not returned, so a check must not clear
        /// or reorder what is already there.
        /// </summary>
        void Run(ScanContext ctx, List<Finding> findings);
    }
}

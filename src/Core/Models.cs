namespace PCHealthCheck.Core {

    public enum Severity { None, Low, Medium, High }

    public enum FindingStatus { Ok, Attention, Unknown, Info }

    public enum OverallStatus { NoIssues, NeedsAttention, Incomplete, Cancelled }

    public enum ActionOutcome { Success, Partial, Failed, Refused, Cancelled }

    public enum CheckRunState { Completed, TimedOut, Failed, Cancelled, NotRun }

    /// <summary>
    /// MatchVariant and KnownOutdated are separate from Different so an accepted variant or a known
    /// older content is not reported as an unknown change.
    /// </summary>
    public enum FileState { Match, MatchVariant, KnownOutdated, Missing, Different, Unreadable }

    public enum OwnerKind { Codex, Claude, Terminal, Other, Missing }
    public enum GroupClass {
        ActiveManagedVerified,     // active, on this app's allow-list, identity + owner match
        ActiveManagedUnverified,   // on the allow-list but identity/owner could not be checked
        ActiveUnmanaged,           // active but not on the allow-list and not a known owned process
        LeftoverVerified,          // owner not running, identity match, ownership marker intact
        /// <summary>
        /// Anything not proven to fit one of the classes above falls here rather than being
        /// guessed.
        /// </summary>
        Uncertain                  // cannot be verified
    }

    public enum WtState {
        /// <summary>
        /// Apply refuses to run once a working copy reads as Verified, and it only keeps its writes
        /// when the copy reads as Verified afterwards.
        /// </summary>
        Verified,    // every pinned file holds its reviewed content
        Outdated,    // pinned files hold a known older content
        NeedsReview, // changed, missing, or a foreign file
        /// <summary>
        /// Inspection could not run, so no repair is planned for it.
        /// </summary>
        Uninspectable
    }
}

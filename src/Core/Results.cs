/*
 * Data carriers for a scan and the repairs it proposes. A ScanResult holds CheckRun records and
 * Findings, each Finding carries ProposedActions, and applying one action yields an ActionResult
 * built through Step, Verify and Finish. The ToJson methods produce dictionaries and lists of
 * plain values for serialisation, and ToText renders a result for display. ScanProgress reports
 * completed and total counts while a scan runs.
 */
using System;
using System.Collections.Generic;

namespace PCHealthCheck.Core {

    /// What an action would do, as shown before the user approves it.
    public sealed class ProposedAction {
        /// <summary>
        /// The first 12 hex characters of a new GUID (the "N" format has no hyphens), made per
        /// instance.
        /// </summary>
        public string ActionId = Guid.NewGuid().ToString("N").Substring(0, 12);
        public string RepairId;
        public string Title;
        public string ShortLabel;
        public string Description;
        public string Warning;
        public bool CanRollBack;
        public bool StopsProcesses;
        /// <summary>
        /// Not serialised; ToJson also leaves out ActionId, ShortLabel, FindingKey and CreatedUtc.
        /// </summary>
        public object Target;                // typed target for the executor
        public string FindingKey;
        public DateTime CreatedUtc = DateTime.UtcNow;

        public Dictionary<string, object> ToJson() {
            // A proposal carries no file content: the full text is shown in the application.
            string d = Description ?? "";
            // For example, "Replace config\n=== a.json ===\n{...}" becomes "Replace config" plus
            // the note. A marker at index 0 is not cut, because cut must be above 0.
            int cut = d.IndexOf("\n=== ", StringComparison.Ordinal);
            if (cut > 0) d = d.Substring(0, cut).TrimEnd() + "\n(full file contents are shown in the application)";
            return new Dictionary<string, object> {
                { "repairId", RepairId }, { "title", Title }, { "description", d },
                { "warning", Warning }, { "canRollBack", CanRollBack }, { "stopsProcesses", StopsProcesses }
            };
        }
    }

    /// The outcome of applying one action.
    public sealed class ActionResult {
        public string RepairId;
        public string Title;
        public ActionOutcome Outcome;
        public string Headline;
        public List<string> Steps = new List<string>();
        public List<string> Verification = new List<string>();
        public DateTime StartedUtc;
        public DateTime FinishedUtc;
        public bool RescanNeeded;
        public string BackupId;
        public bool OrderlyStop;
        public void Step(string text) { Steps.Add(text); }
        public void Verify(string text) { Verification.Add(text); }

        /// <summary>
        /// Returns this so a caller can finish and return in one statement. StartedUtc is not set
        /// here.
        /// </summary>
        public ActionResult Finish(ActionOutcome outcome, string headline) {
            Outcome = outcome; Headline = headline; FinishedUtc = DateTime.UtcNow; return this;
        }

        /// <summary>
        /// RescanNeeded and OrderlyStop are not serialised. The lists are copied into
        /// List&lt;object&gt;, so later Steps do not change an already built dictionary.
        /// </summary>
        public Dictionary<string, object> ToJson() {
            var d = new Dictionary<string, object> {
                { "repairId", RepairId }, { "title", Title }, { "outcome", Outcome.ToString() },
                { "headline", Headline },
                { "startedUtc", TimeUtil.Iso(StartedUtc) }, { "finishedUtc", TimeUtil.Iso(FinishedUtc) },
                { "steps", new List<object>(Steps) }, { "verification", new List<object>(Verification) }
            };
            // backupId appears only when a backup was recorded.
            if (BackupId != null) d["backupId"] = BackupId;
            return d;
        }
        public string ToText() {
            var sb = new System.Text.StringBuilder();
            // The first line is the outcome name, uppercased in brackets, followed by the title.
            sb.AppendLine("[" + Outcome.ToString().ToUpperInvariant() + "] " + Title);
            sb.AppendLine("  " + Headline);
            foreach (var s in Steps) sb.AppendLine("  - " + s);
            // The Verification heading is written only when there is at least one entry.
            if (Verification.Count > 0) { sb.AppendLine("  Verification:"); foreach (var v in Verification) sb.AppendLine("    * " + v); }
            return sb.ToString();
        }
    }

    /// One recorded check execution.
    public sealed class CheckRun {
        public string CheckId;
        public string CheckVersion;
        public string Title;
        public CheckRunState State;
        public long DurationMs;
        public string Error;
        public Dictionary<string, object> ToJson() {
            return new Dictionary<string, object> {
                { "checkId", CheckId }, { "checkVersion", CheckVersion }, { "title", Title },
                { "state", State.ToString() }, { "durationMs", DurationMs }, { "error", Error }
            };
        }
    }

    /// The full result of one scan.
    public sealed class ScanResult {
        public string ScanId;
        public DateTime StartedUtc;
        public DateTime FinishedUtc;
        public bool Cancelled;
        public string AppVersion;
        public string BuildId;
        public MemorySample Memory;
        public List<CheckRun> Checks = new List<CheckRun>();
        public List<Finding> Findings = new List<Finding>();
        public OverallStatus Overall;
        public string Headline;
        public string SubHeadline;
        /// <summary>
        /// A linear scan over Findings on each call.
        /// </summary>
        public int Count(FindingStatus s) { int n = 0; foreach (var f in Findings) if (f.Status == s) n++; return n; }
        /// <summary>
        /// Flattens the actions in finding order; a new list is made on each call.
        /// </summary>
        public List<ProposedAction> AllActions() {
            var all = new List<ProposedAction>();
            foreach (var f in Findings) all.AddRange(f.Actions);
            return all;
        }
    }

    /// Progress reported while a scan runs.
    public sealed class ScanProgress {
        public int Completed;
        public int Total;
        public string Message;
    }
}

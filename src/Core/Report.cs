/*
 * Turns engine data into output. WorkingCopyUse explains why a worktree is in use, from a process
 * snapshot and an analyzed landscape. ReportWriter renders a scan result as a JSON dictionary,
 * which the engine saves to history, and as plain text grouped by status. HistoryEntry is the
 * short record saved beside each report and round-trips through dictionaries, while
 * ShutdownTestRecord and ImportedNote only hold data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PCHealthCheck.Core
{
    /// <summary>Lists what is using a worktree: dev groups running there and tools working inside it.</summary>
    public static class WorkingCopyUse
    {
        /// <summary>
        /// An empty list means nothing was found using the worktree. Uncertain cases are added as
        /// reasons rather than ignored.
        /// </summary>
        public static List<string> Reasons(ProcessSnapshot snap, Landscape land, List<WorktreeRef> known, WorktreeRef wt)
        {
            var reasons = new List<string>();
            // A group running in this worktree is a reason. A group whose folder is unknown is
            // listed as possibly this one, and groups placed elsewhere are skipped.
            foreach (var g in land.Groups)
            {
                if (g.Worktree != null && PathUtil.Same(g.Worktree.Path, wt.Path))
                    reasons.Add("a " + g.KindLabel.ToLowerInvariant() + " is running there (" + g.Root.Name + " PID " + g.Root.Pid + ")");
                else if (g.ProjectPath == null)
                    reasons.Add("a " + g.KindLabel.ToLowerInvariant() + " is running (" + g.Root.Name + " PID " + g.Root.Pid + ") and its folder could not be determined, so it may be this one");
            }
            // Tools working inside it that are not part of any dev group.
            foreach (var pi in snap.All)
            {
                // Only processes in the current session are considered.
                if (pi.SessionId != snap.CurrentSessionId) continue;
                // Members of a dev group are skipped here because the group loop above already
                // covered them.
                if (land.GroupMemberPids.Contains(pi.Pid)) continue;
                string n = pi.NameLower;
                // Only these five tool names are looked at; any other process is ignored.
                if (n != "git.exe" && n != "node.exe" && n != "bun.exe" && n != "python.exe" && n != "esbuild.exe") continue;
                string cwd = snap.Cwd(pi);
                // A process whose working folder cannot be read is reported as a possible use.
                if (cwd == null) { reasons.Add(pi.Name + " PID " + pi.Pid + " could not be inspected, so it is not known whether it is working in that folder"); continue; }
                // The deepest known worktree containing the folder owns it. For example, with
                // C:\repo and C:\repo\wt known, a tool in C:\repo\wt\src belongs to C:\repo\wt, so
                // asking about C:\repo adds no reason.
                var owner = known.Where(w => PathUtil.IsInside(cwd, w.Path)).OrderByDescending(w => (PathUtil.Normalize(w.Path) ?? "").Length).FirstOrDefault();
                if (owner != null && PathUtil.Same(owner.Path, wt.Path)) reasons.Add(pi.Name + " PID " + pi.Pid + " is working in that folder");
            }
            return reasons;
        }
    }

    /// <summary>Writes the result as a JSON record and as plain text.</summary>
    public static class ReportWriter
    {
        public static Dictionary<string, object> ToJson(ScanResult r)
        {
            // Counts are cast to long, and memory is written as null when absent.
            return new Dictionary<string, object>
            {
                { "report", "PC Health Check" }, { "reportFormat", 1L },
                { "appVersion", r.AppVersion }, { "buildId", r.BuildId }, { "sourceCommit", BuildInfo.SourceCommit },
                { "scanId", r.ScanId },
                { "startedUtc", TimeUtil.Iso(r.StartedUtc) }, { "finishedUtc", TimeUtil.Iso(r.FinishedUtc) },
                { "finishedBrussels", TimeUtil.Display(r.FinishedUtc) }, { "timeZone", "Europe/Brussels" },
                { "computer", System.Environment.MachineName },
                { "overall", r.Overall.ToString() }, { "headline", r.Headline },
                { "cancelled", r.Cancelled },
                { "counts", new Dictionary<string, object>
                    { { "ok", (long)r.Count(FindingStatus.Ok) }, { "attention", (long)r.Count(FindingStatus.Attention) },
                      { "couldNotVerify", (long)r.Count(FindingStatus.Unknown) }, { "information", (long)r.Count(FindingStatus.Info) } } },
                { "checks", r.Checks.Select(c => (object)c.ToJson()).ToList() },
                { "memory", r.Memory != null ? r.Memory.ToJson() : null },
                { "findings", r.Findings.Select(f => (object)f.ToJson()).ToList() }
            };
        }

        /// <summary>
        /// Any status not listed, including Info, is labelled INFORMATION.
        /// </summary>
        public static string StatusWord(FindingStatus s)
        {
            switch (s)
            {
                case FindingStatus.Ok: return "OK";
                case FindingStatus.Attention: return "NEEDS ATTENTION";
                case FindingStatus.Unknown: return "COULD NOT VERIFY";
                default: return "INFORMATION";
            }
        }

        /// <summary>
        /// Findings are grouped in the order attention, unknown, OK, information, and empty groups
        /// are left out. With details on, each finding also gets its measurement time, check
        /// version, method and evidence.
        /// </summary>
        public static string ToText(ScanResult r, bool details)
        {
            var sb = new StringBuilder();
            sb.AppendLine("PC Health Check " + r.AppVersion + " (build " + r.BuildId + ")");
            sb.AppendLine(r.Headline);
            sb.AppendLine(r.SubHeadline);
            sb.AppendLine();

            foreach (var status in new[] { FindingStatus.Attention, FindingStatus.Unknown, FindingStatus.Ok, FindingStatus.Info })
            {
                var group = r.Findings.Where(f => f.Status == status).ToList();
                if (group.Count == 0) continue;
                sb.AppendLine("== " + StatusWord(status) + " (" + group.Count + ") ==");
                foreach (var f in group)
                {
                    sb.AppendLine("* " + f.Title);
                    sb.AppendLine("  " + f.Summary);
                    if (!string.IsNullOrEmpty(f.NextStep)) sb.AppendLine("  Next step: " + f.NextStep);
                    if (f.Actions.Count > 0)
                        sb.AppendLine("  Available under \"Review available fixes\": " + f.Actions.Count + " action(s). Nothing is applied without approval.");
                    if (details)
                    {
                        sb.AppendLine("  Measured: " + TimeUtil.DisplayWithZone(f.MeasuredAtUtc) + "  |  check " + f.CheckId + " v" + f.CheckVersion);
                        sb.AppendLine("  What was checked: " + f.WhatWasChecked);
                        foreach (var ev in f.Evidence) sb.AppendLine("    " + ev);
                    }
                    sb.AppendLine();
                }
            }
            // Lists every check that did not complete, with its state and any error message.
            if (r.Checks.Any(c => c.State != CheckRunState.Completed))
            {
                sb.AppendLine("== CHECKS THAT DID NOT COMPLETE ==");
                foreach (var c in r.Checks.Where(c => c.State != CheckRunState.Completed))
                    sb.AppendLine("* " + c.Title + ": " + c.State + (c.Error != null ? " (" + c.Error + ")" : ""));
                sb.AppendLine();
            }
            sb.AppendLine("This report covers only the checks listed above. It does not claim that every possible PC problem was looked for.");
            return sb.ToString();
        }

        /// <summary>
        /// Shows method, evidence and measurement time for one finding, without its title or
        /// summary.
        /// </summary>
        public static string FindingDetails(Finding f)
        {
            var sb = new StringBuilder();
            sb.AppendLine("WHAT WAS CHECKED");
            sb.AppendLine(f.WhatWasChecked);
            sb.AppendLine();
            sb.AppendLine("EVIDENCE");
            foreach (var e in f.Evidence) sb.AppendLine(e);
            sb.AppendLine();
            sb.AppendLine("MEASURED " + TimeUtil.DisplayWithZone(f.MeasuredAtUtc) + "   (check " + f.CheckId + ", version " + f.CheckVersion + ")");
            return sb.ToString();
        }
    }

    /// <summary>A small summary kept next to a full report.</summary>
    public sealed class HistoryEntry
    {
        public string Id;
        public string Kind;            // "scan", "observation", "actions"
        public System.DateTime TimeUtc;
        public string Headline;
        public string Overall;
        public int Ok, Attention, Unknown;
        public bool Cancelled;
        public string AppVersion;
        public string File;
        public MemorySample Memory;

        /// <summary>
        /// Numbers are written as long. FromJson reads them back with Json.Long and narrows them to
        /// int.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "id", Id }, { "kind", Kind }, { "timeUtc", TimeUtil.Iso(TimeUtc) },
                { "headline", Headline }, { "overall", Overall },
                { "ok", (long)Ok }, { "attention", (long)Attention }, { "unknown", (long)Unknown },
                { "cancelled", Cancelled }, { "appVersion", AppVersion }, { "file", File },
                { "memory", Memory != null ? Memory.ToJson() : null }
            };
        }

        /// <summary>
        /// A missing kind defaults to "scan", and an unreadable timestamp becomes
        /// DateTime.MinValue.
        /// </summary>
        public static HistoryEntry FromJson(object o)
        {
            return new HistoryEntry
            {
                Id = Json.Str(o, "id"), Kind = Json.Str(o, "kind", "scan"),
                TimeUtc = TimeUtil.ParseIso(Json.Str(o, "timeUtc"), System.DateTime.MinValue),
                Headline = Json.Str(o, "headline"), Overall = Json.Str(o, "overall"),
                Ok = (int)Json.Long(o, "ok"), Attention = (int)Json.Long(o, "attention"), Unknown = (int)Json.Long(o, "unknown"),
                Cancelled = Json.Bool(o, "cancelled"), AppVersion = Json.Str(o, "appVersion"), File = Json.Str(o, "file"),
                Memory = MemorySample.FromJson(Json.Get(o, "memory"))
            };
        }
    }

    /// <summary>An orderly stop that was actually observed.</summary>
    public sealed class ShutdownTestRecord
    {
        public string ProfileId;
        public string Project;
        public System.DateTime TestedUtc;
        public string AppVersion;
        public string Reference;
        public string Method;
    }

    /// <summary>A dated note together with where it came from.</summary>
    public sealed class ImportedNote
    {
        public string Date;
        public string Source;
        public string Text;
    }
}

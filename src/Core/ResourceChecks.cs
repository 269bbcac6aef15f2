/*
 * Defines three read-only scan checks, each turning data from the ScanContext into Finding records
 * appended to the shared findings list. MemoryConsumersCheck groups the process landscape into
 * families and reports their memory figures. UptimeCheck reports the time since the last full
 * start, taken from a memory sample. WorktreeCheck lists each configured project's Git worktrees,
 * adds them to ctx.Worktrees and, where a project has a usable pack, inspects each worktree
 * against it. It stores those reports in ctx.WorktreeReports and sorts them into verified,
 * fixable, needs-review and uninspectable findings. Repair and rollback actions are only proposed
 * here and attached to findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// Who uses the memory, grouped into recognisable families. Read-only.
    /// </summary>
    public sealed class MemoryConsumersCheck : ICheck
    {
        public string Id { get { return "memory.consumers"; } }
        public string Version { get { return "1"; } }
        public string Title { get { return "Largest memory users"; } }
        public string Section { get { return "Memory"; } }
        public string Detection
        {
            get
            {
                return "Processes are grouped into recognisable families (each development activity, Codex, Claude, browsers, ...) and their memory counters are added up. "
                     + "The private working set is the best per-group figure; it still is not an exact share of physical RAM.";
            }
        }
        public string[] SupportedRepairs { get { return new string[0]; } }

        /// <summary>
        /// Groups are used in the order MemoryConsumers.Group returns them; the summary names the
        /// first three, and the evidence and data cover at most 14.
        /// </summary>
        public void Run(ScanContext ctx, List<Finding> findings)
        {
            Landscape landscape = ctx.Landscape;
            List<ConsumerGroup> groups = MemoryConsumers.Group(landscape);
            // Exactly one Info finding is produced, even when there are no groups.
            Finding f = ctx.New(this, "consumers", "Largest memory users", FindingStatus.Info, Severity.None);
            // Timed from the landscape snapshot rather than from now, because all the figures come
            // from that snapshot.
            f.MeasuredAtUtc = landscape.Snapshot.TakenUtc;
            List<ConsumerGroup> top = groups.Take(3).ToList();
            f.Summary = top.Count == 0 ? "No process information was available."
                : "The largest groups right now are " + string.Join(", ", top.Select(delegate(ConsumerGroup g) { return g.Label + " (" + Fmt.Bytes(g.PrivateWorkingSet) + ")"; }))
                  + ". These figures are approximate: they do not add up to exact physical memory use.";
            f.NextStep = "For information. High use by active work is expected; nothing is stopped because of its size.";
            f.Evidence.Add("Group | processes | private working set | sum of working sets | private commit");
            foreach (ConsumerGroup g in groups.Take(14))
            {
                f.Evidence.Add("  " + g.Label + " | " + g.Count + " | " + Fmt.Bytes(g.PrivateWorkingSet) + " | " + Fmt.Bytes(g.WorkingSet) + " | " + Fmt.Bytes(g.PrivateCommit));
            }
            f.Evidence.Add("Private working set = memory only that group uses (what Task Manager calls Memory).");
            f.Evidence.Add("Sum of working sets counts pages shared between processes more than once, so it overstates real use and must not be read as exclusive RAM.");
            f.Evidence.Add("Private commit = memory promised to the group, whether it is in RAM or in the page file.");
            // Data holds the same 14 groups as a list of dictionaries, with the process count
            // stored as a long.
            f.Data["groups"] = (from g in groups.Take(14) select (object)new Dictionary<string, object>
            {
                { "group", g.Label }, { "processes", (long)g.Count }, { "privateWorkingSetBytes", g.PrivateWorkingSet },
                { "sumOfWorkingSetsBytes", g.WorkingSet }, { "privateCommitBytes", g.PrivateCommit },
            }).ToList();
            findings.Add(f);
        }
    }

    public sealed class UptimeCheck : ICheck
    {
        public string Id { get { return "system.uptime"; } }
        public string Version { get { return "1"; } }
        public string Title { get { return "Uptime"; } }
        public string Section { get { return "Memory"; } }

        public string Detection
        {
            get { return "Time since Windows last started fully (GetTickCount64). With Fast Startup, choosing Shut down does not reset this; only Restart does."; }
        }
        public string[] SupportedRepairs { get { return new string[0]; } }

        /// <summary>
        /// Reads a single sample, so the title, the evidence and the data all use the same uptime
        /// and boot time.
        /// </summary>
        public void Run(ScanContext ctx, List<Finding> findings)
        {
            MemorySample sample = MemoryShared.Sample(ctx);
            // For example, an UptimeSeconds of 93784 is shown as a span of 1 day, 2 hours, 3
            // minutes and 4 seconds.
            Finding f = ctx.New(this, "uptime", "Windows has been running for " + TimeUtil.Span(TimeSpan.FromSeconds(sample.UptimeSeconds)), FindingStatus.Info, Severity.None);
            f.MeasuredAtUtc = sample.TakenUtc;
            f.Summary = "Last full start: " + TimeUtil.DisplayWithZone(sample.BootUtc) + ". Memory measurements are compared within this start-up session and, separately, with the session before it.";
            f.NextStep = "For information.";
            f.Evidence.Add("Uptime: " + TimeUtil.Span(TimeSpan.FromSeconds(sample.UptimeSeconds)) + " (" + Fmt.N(sample.UptimeSeconds) + " seconds).");
            f.Evidence.Add("A Shut down with Fast Startup enabled keeps this counter running; a Restart resets it.");
            f.Data["bootUtc"] = TimeUtil.Iso(sample.BootUtc);
            f.Data["uptimeSeconds"] = sample.UptimeSeconds;
            findings.Add(f);
        }
    }

    public sealed class WorktreeCheck : ICheck
    {
        public string Id { get { return "project.worktrees"; } }
        public string Version { get { return "2"; } }
        public string Title { get { return "Working copies"; } }
        public string Section { get { return "Working copies"; } }
        public string Detection
        {
            get
            {
                return "For every project that was added, Git lists the registered working copies (git worktree list). Where the project has a project pack, package.json's "
                     + "commands and the launcher files in each working copy are read and compared with the pack's reviewed reference, ignoring line-ending differences. No project script is run.";
            }
        }
        public string[] SupportedRepairs
        {
            get { return new string[] { WorktreeRepair.ApplyId, WorktreeRepair.RollbackId }; }
        }

        /// <summary>
        /// Works in two passes. The first lists every project's worktrees, reports pack and listing
        /// problems, and builds a plan of the projects that have a usable pack. The second inspects
        /// each planned project through RunProject, and open rollbacks are reported last.
        /// Cancellation is checked before each project in both passes.
        /// </summary>
        public void Run(ScanContext ctx, List<Finding> findings)
        {
            // The no-projects finding does not end the method; with an empty list both loops do
            // nothing, and only rollbacks can still be reported.
            if (ctx.Settings.Projects.Count == 0)
            {
                Finding none = ctx.New(this, "no-projects", "No projects are set up for working-copy checks", FindingStatus.Info, Severity.None);
                none.Summary = "This part compares a project's Git working copies with a reviewed description of its process-cleanup launchers. No project has been added on this PC, so there was nothing to compare.";
                none.NextStep = "Optional: use \"Projects\" to add the main folder of a project. Without a project pack its working copies are still listed, so leftover processes can be attributed to them.";
                findings.Add(none);
            }
            // Each plan entry pairs a project with its pack and its already listed worktrees, so
            // RunProject does not ask Git to list them again.
            List<KeyValuePair<ProjectSetting, KeyValuePair<CleanupReference, List<WorktreeRef>>>> plan = new List<KeyValuePair<ProjectSetting, KeyValuePair<CleanupReference, List<WorktreeRef>>>>();
            foreach (ProjectSetting project in ctx.Settings.Projects)
            {
                ctx.Token.ThrowIfCancellationRequested();
                CleanupReference reference = null;
                bool referenceUnavailable = false;
                // An empty ReferenceId means no pack. A set id that cannot be found gives an
                // Unknown finding and marks the pack unavailable, but the worktrees are still
                // listed below.
                if (!String.IsNullOrEmpty(project.ReferenceId))
                {
                    reference = ctx.References.Find(project.ReferenceId);
                    if (reference == null)
                    {
                        referenceUnavailable = true;
                        string problem = ctx.References.ProblemFor(project.ReferenceId);
                        Finding missing = ctx.New(this, project.Name + "/reference", project.Name + ": its project pack could not be used", FindingStatus.Unknown, Severity.None);
                        // Text from ProblemFor means a pack was found but could not be used; null
                        // is reported as not installed.
                        missing.Summary = "The working copies of " + project.Name + " could not be compared, because the project pack \"" + project.ReferenceId + "\" "
                            + (problem != null ? "is damaged or invalid."
                                               : "is not installed on this PC.")
                            + " This is not a healthy result.";
                        missing.Evidence.Add(problem ?? "No pack with this id was found in " + ctx.Paths.ReferencesDir + ".");
                        missing.NextStep = "Put the pack back in the references folder, or choose another pack for this project under \"Projects\".";
                        findings.Add(missing);
                    }
                }
                string listProblem;
                List<WorktreeRef> worktrees = ctx.Git.ListWorktrees(project, ctx.Token, out listProblem);
                // On a listing problem, nothing from this project reaches ctx.Worktrees or the
                // plan.
                if (listProblem != null)
                {
                    Finding broken = ctx.New(this, project.Name + "/discovery", project.Name + ": working copies could not be listed", FindingStatus.Unknown, Severity.None);
                    broken.Summary = "Git did not return the list of working copies, so none of them was checked. This is not a healthy result.";
                    broken.Evidence.Add(listProblem);
                    broken.Evidence.Add("Main folder: " + project.MainPath);
                    broken.NextStep = "Check that the folder exists and that Git works there, then run the check again.";
                    findings.Add(broken);
                    continue;
                }
                // Listed worktrees are added to ctx.Worktrees whether or not a pack is used.
                ctx.Worktrees.AddRange(worktrees);
                // There are three outcomes: a usable pack queues the project, no pack at all gives
                // an Info listing, and an unavailable pack adds nothing more because its Unknown
                // finding was already added.
                if (reference != null) plan.Add(new KeyValuePair<ProjectSetting, KeyValuePair<CleanupReference, List<WorktreeRef>>>(project, new KeyValuePair<CleanupReference, List<WorktreeRef>>(reference, worktrees)));
                else if (!referenceUnavailable)
                {
                    Finding listed = ctx.New(this, project.Name + "/listed", Fmt.Plural(worktrees.Count, "working copy", "working copies") + " of " + project.Name + " " + (worktrees.Count == 1 ? "is" : "are") + " registered", FindingStatus.Info, Severity.None);
                    listed.Summary = "No project pack is set for " + project.Name + ", so its launchers were not compared with a reference. Development processes running in these folders are attributed to them.";
                    listed.NextStep = "For information.";
                    // Each entry shows "detached HEAD", or the branch name, or "?" when Git
                    // reported no branch.
                    foreach (WorktreeRef w in worktrees) listed.Evidence.Add(w.ShortName + "  " + w.Path + "  (" + (w.Detached ? "detached HEAD" : "branch " + (w.Branch ?? "?")) + ")");
                    findings.Add(listed);
                }
            }
            foreach (var item in plan)
            {
                ctx.Token.ThrowIfCancellationRequested();
                RunProject(ctx, item.Key, item.Value.Key, item.Value.Value, findings);
            }
            AddRollbacks(ctx, findings);
        }

        /// <summary>
        /// Inspects every worktree against the pack and stores all reports in ctx.WorktreeReports.
        /// It then adds at most one verified, one fixable and one uninspectable finding for the
        /// project, plus a separate review finding for each worktree that needs one.
        /// </summary>
        private void RunProject(ScanContext ctx, ProjectSetting project, CleanupReference reference, List<WorktreeRef> worktrees, List<Finding> findings)
        {
            List<WorktreeReport> reports = new List<WorktreeReport>();
            foreach (WorktreeRef wt in worktrees)
            {
                ctx.Token.ThrowIfCancellationRequested();
                WorktreeReport r = WorktreeInspector.Inspect(wt, reference);
                // The Git ancestry check is skipped for uninspectable worktrees; in this method
                // its result only feeds the note on verified copies.
                if (r.State != WtState.Uninspectable)
                {
                    r.HeadContainsReference = ctx.Git.IsAncestor(project.MainPath, reference.SourceRevision, wt.Head, ctx.Token);
                }
                // Only outdated worktrees get a repair plan, and its Feasible flag decides between
                // the fixable finding and a review finding below.
                if (r.State == WtState.Outdated) r.Plan = WorktreeInspector.Plan(r);
                reports.Add(r);
            }
            ctx.WorktreeReports.AddRange(reports);
            // One timestamp is shared by every finding for this project.
            DateTime when = DateTime.UtcNow;

            string basis = "Compared with: " + reference.Label + " (project pack \"" + reference.Id + "\", stored on this PC; no network is used).";

            List<WorktreeReport> verified = reports.Where(delegate(WorktreeReport r) { return r.State == WtState.Verified; }).ToList();
            if (verified.Count > 0)
            {
                // Only a definite false counts as behind; null, where Git could not answer, does
                // not.
                int behind = verified.Count(delegate(WorktreeReport r) { return r.HeadContainsReference == false; });
                Finding ok = ctx.New(this, project.Name + "/verified", Fmt.Plural(verified.Count, "working copy", "working copies") + " of " + project.Name + " " + (verified.Count == 1 ? "has" : "have") + " the verified cleanup launchers", FindingStatus.Ok, Severity.None);
                ok.MeasuredAtUtc = when;
                ok.Summary = "Development servers and previews started from these folders are owned by their launcher, so they end when the launching command ends."
                    + (behind > 0 ? " " + behind + " of them " + (behind == 1 ? "is" : "are") + " at a Git commit that does not contain the published fix, but the files on disk are valid - the verdict comes from the files, not the commit." : "");
                ok.NextStep = "Nothing needed.";
                ok.Evidence.Add(basis);
                ok.Evidence.Add("");
                ok.Evidence.AddRange(WorktreeReport.Grouped(verified));
                findings.Add(ok);
            }

            // An outdated worktree is offered an automatic repair only when a plan exists and is
            // feasible.
            List<WorktreeReport> fixable = reports.Where(delegate(WorktreeReport r) { return r.State == WtState.Outdated && r.Plan != null && r.Plan.Feasible; }).ToList();
            if (fixable.Count > 0)
            {
                Finding f = ctx.New(this, project.Name + "/outdated", Fmt.Plural(fixable.Count, "working copy", "working copies") + " of " + project.Name + " " + (fixable.Count == 1 ? "does" : "do") + " not have the cleanup launchers", FindingStatus.Attention, Severity.Medium);
                f.MeasuredAtUtc = when;
                f.Summary = "A development server started from one of these folders is not tied to the command that started it, so it can be left running when that command ends."
                    + " Their launcher files are a known older version, so this tool can update them safely.";
                f.NextStep = "Open \"Review available fixes\" and select the folders you still use. Each repair is backed up and can be rolled back. Folders you no longer use can be left as they are.";
                f.Evidence.Add(basis);
                f.Evidence.Add("");
                f.Evidence.AddRange(WorktreeReport.Grouped(fixable));
                foreach (WorktreeReport r in fixable)
                {
                    // A worktree with running development processes still gets its action, with
                    // the in-use note passed to ProposeApply.
                    string activeUseNote = ActiveUseNote(ctx, r.Wt);
                    ProposedAction action = WorktreeRepair.ProposeApply(r.Plan, activeUseNote);
                    action.FindingKey = f.Key;
                    f.Actions.Add(action);
                }
                findings.Add(f);
            }

            // Customized worktrees and outdated ones without a feasible plan each get their own
            // finding, keyed by path so several can exist side by side.
            List<WorktreeReport> review = reports.Where(delegate(WorktreeReport r) { return r.State == WtState.NeedsReview || (r.State == WtState.Outdated && (r.Plan == null || !r.Plan.Feasible)); }).ToList();
            foreach (WorktreeReport r in review)
            {
                // The plan's blockers give the reason when there are any; otherwise a general
                // customization message is used.
                List<string> why = r.Plan != null && r.Plan.Blockers.Count > 0 ? r.Plan.Blockers
                    : new List<string> { "Some launcher files or commands were customized, so the starting point is not a known version and overwriting them could lose work." };
                Finding f = ctx.New(this, project.Name + "/review/" + r.Wt.Path, r.Wt.ShortName + ": cleanup launchers are " + (r.State == WtState.NeedsReview ? "customized or incomplete" : "outdated and cannot be repaired automatically"), FindingStatus.Attention, Severity.Medium);
                f.MeasuredAtUtc = when;
                f.Summary = "This working copy does not have the verified cleanup launchers, and this tool will not change it: " + string.Join(" ", why);
                f.NextStep = "Copy the repair task below and give it to your coding assistant for this working copy, or follow it by hand. The issue stays open until a later check verifies it.";
                f.Evidence.Add(basis);
                f.Evidence.AddRange(r.DetailLines());
                f.CopyableTask = WorktreeInspector.CodexTask(r, why);
                f.CopyableTaskLabel = "Copy repair task";
                findings.Add(f);
            }

            List<WorktreeReport> uninspectable = reports.Where(delegate(WorktreeReport r) { return r.State == WtState.Uninspectable; }).ToList();
            if (uninspectable.Count > 0)
            {
                Finding f = ctx.New(this, project.Name + "/uninspectable", Fmt.Plural(uninspectable.Count, "working copy", "working copies") + " of " + project.Name + " could not be inspected", FindingStatus.Unknown, Severity.None);
                f.MeasuredAtUtc = when;
                f.Summary = "These folders are registered with Git but could not be read, so nothing is known about their launchers.";
                f.NextStep = "If a folder was deleted on purpose, 'git worktree prune' in the main folder removes the stale entry (this tool never does that for you).";
                f.Evidence.AddRange(WorktreeReport.Grouped(uninspectable));
                findings.Add(f);
            }
        }

        private static string ActiveUseNote(ScanContext ctx, WorktreeRef wt)
        {
            try
            {
                // A landscape group counts as using this folder when its worktree path matches by
                // PathUtil.Same; the note lists the matching groups' kinds in lower case, and no
                // match or any exception gives null.
                List<DevGroup> inUse = ctx.Landscape.Groups.Where(delegate(DevGroup g) { return g.Worktree != null && PathUtil.Same(g.Worktree.Path, wt.Path); }).ToList();
                if (inUse.Count == 0) return null;
                return "this folder is in use (" + string.Join(", ", inUse.Select(delegate(DevGroup g) { return g.KindLabel.ToLowerInvariant(); })) + "), so the repair would be refused until that has finished.";
            }
            catch (Exception) { return null; }
        }

        private void AddRollbacks(ScanContext ctx, List<Finding> findings)
        {
            // Nothing is added without a repair service or without open backups; a backup is open
            // while its RolledBackUtc is null.
            if (ctx.Repair == null) return;
            List<BackupRecord> open = ctx.Repair.ListBackups().Where(delegate(BackupRecord b) { return b.RolledBackUtc == null; }).ToList();
            if (open.Count == 0) return;
            Finding f = ctx.New(this, "rollbacks", Fmt.Plural(open.Count, "file repair") + " made by this tool can be rolled back", FindingStatus.Info, Severity.None);
            f.Summary = "These repairs are in place. Each can be undone from \"Review available fixes\" as long as the repaired files were not edited afterwards.";
            f.NextStep = "Nothing needed unless you want to undo a repair.";
            foreach (BackupRecord b in open)
            {
                f.Evidence.Add(TimeUtil.Display(b.CreatedUtc) + "  " + b.WorktreeName + "  (" + b.Entries.Count + " file(s), backup " + b.BackupId + ")");
                // Each open backup gets one rollback action, linked to this finding through its
                // key.
                ProposedAction action = WorktreeRepair.ProposeRollback(b);
                action.FindingKey = f.Key;
                f.Actions.Add(action);
            }
            findings.Add(f);
        }
    }
}

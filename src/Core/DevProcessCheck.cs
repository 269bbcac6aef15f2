/*
 * Turns the development-process part of a scan into findings. DevProcessCheck reads the landscape
 * already built on the scan context. It adds one finding for each recognised process group, plus
 * separate findings when ports could not be read or some processes could not be inspected.
 * Describe chooses the status, wording and any stop action from the group's classification, then
 * appends the same evidence block and data for every group. SourceStatus, OwnershipStatus and
 * ShutdownStatus supply the three numbered verification lines from the worktree report, the job
 * examination and the recorded shutdown tests. HelpersCheck adds a single informational finding
 * covering helper, protected and unclassified Node processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// Results for processes that look like development work.
    /// </summary>
    public sealed class DevProcessCheck : ICheck
    {
        public string Id { get { return "dev.processes"; } }
        public string Version { get { return "2"; } }
        public string Title { get { return "Development processes"; } }
        public string Section { get { return "Development processes"; } }

        public string Detection
        {
            get
            {
                return "Running processes are read with their program, arguments, start time, parent (id and start time), " +
                       "working folder and listening ports. Launcher ownership is proven by finding the launcher's own " +
                       "Windows Job Object handle and asking Windows whether the worker is inside that job. " +
                       "Memory use, process count, idleness or a missing parent alone never mark anything as leftover.";
            }
        }

        /// <summary>
        /// Lists the two stop repairs Describe can attach: the managed stop for verified
        /// launcher-owned groups and the leftover stop for verified leftover groups.
        /// </summary>
        public string[] SupportedRepairs { get { return new string[] { ProcessStopper.StopManagedId, ProcessStopper.StopLeftoverId }; } }

        public void Run(ScanContext ctx, List<Finding> findings)
        {
            var land = ctx.Landscape;
            // Checked before any finding is added, so a run that is already cancelled adds nothing
            // from this check.
            ctx.Token.ThrowIfCancellationRequested();

            // A ports failure becomes its own Unknown finding but does not end the check; the
            // groups below are still described afterwards.
            if (ctx.PortsProblem != null)
            {
                Finding pf = ctx.New(this, "ports", "Listening ports could not be read", FindingStatus.Unknown, Severity.None);
                pf.Summary = "Windows did not return the list of listening ports, so port use is not shown for the processes below.";
                pf.Evidence.Add(ctx.PortsProblem);
                pf.NextStep = "Run the check again.";
                findings.Add(pf);
            }

            // Processes that look like development work but whose details Windows refused are
            // reported as Unknown instead of being dropped, so they are not counted as fine.
            var inaccessible = land.InaccessibleDevLike();
            if (inaccessible.Count > 0)
            {
                Finding incf = ctx.New(this, "uninspectable", Fmt.Plural(inaccessible.Count, "process", "processes") +
                    " that could be development work could not be inspected", FindingStatus.Unknown, Severity.None);
                // Repeated names collapse into one entry with a count. For example, three "node"
                // entries and one "cmd" entry give "node x3, cmd", in order of first appearance.
                incf.Summary = "Windows did not allow reading the details of " +
                               string.Join(", ", inaccessible.GroupBy(p => p.Name)
                                   .Select(x => x.Key + (x.Count() > 1 ? " x" + x.Count() : ""))) +
                               ". They may or may not be development servers or test runs; this tool cannot tell " +
                               "and does not count them as fine.";
                incf.NextStep = "If you started something with administrator rights, check it where you started it. " +
                                "This tool does not need or ask for administrator rights.";
                // Evidence stops at the first 12 processes, while the summary above still names
                // every process by group.
                foreach (var p in inaccessible.Take(12))
                    incf.Evidence.Add(p.Describe() + " (parent " + p.ParentPid + ")");
                findings.Add(incf);
            }

            // With no groups, one Ok finding is added and the method returns early. The
            // uninspectable finding above can still appear alongside it.
            if (land.Groups.Count == 0)
            {
                Finding none = ctx.New(this, "none", "No development servers, previews or test runs are running",
                    FindingStatus.Ok, Severity.None);
                none.Summary = "Nothing recognised as a Next.js development server, preview, Vitest run, type check " +
                               "or build is running among the processes that could be inspected in your Windows session.";
                none.NextStep = "Nothing needed.";
                none.Evidence.Add(land.Snapshot.All.Count + " processes were examined at " + TimeUtil.Display(land.Snapshot.TakenUtc) + ".");
                // This covers every inaccessible process in the session, not only the
                // development-looking ones, and is sorted alphabetically by name.
                if (land.InaccessibleCount > 0)
                    none.Evidence.Add(land.InaccessibleCount + " process(es) in your session could not be inspected (Windows denied access): " +
                        string.Join(", ", land.Inaccessible.GroupBy(p => p.Name).OrderBy(x => x.Key)
                            .Select(x => x.Key + (x.Count() > 1 ? " x" + x.Count() : ""))) +
                        ". None of them is a Node, shell or npm program.");
                findings.Add(none);
                return;
            }

            foreach (DevGroup g in land.Groups)
            {
                // Checked again for each group, because Describe can consult history and worktree
                // reports for every group.
                ctx.Token.ThrowIfCancellationRequested();
                findings.Add(Describe(ctx, g));
            }
        }

        /// <summary>
        /// Builds one finding for a group. The switch on its classification sets the key, title,
        /// status, severity, summary, next step and an optional stop action. The shared code after
        /// the switch then adds the evidence and data common to all classes, which relies on every
        /// branch assigning f.
        /// </summary>
        private Finding Describe(ScanContext ctx, DevGroup g)
        {
            string subject = g.KindLabel + " in " + g.Where;
            // Shared by every summary below, so the size wording is the same in all classes.
            string size = Fmt.Plural(g.Members.Count, "process", "processes") + ", about " + Fmt.Bytes(g.PrivateWorkingSet);
            Finding f;
            switch (g.Class)
            {
                case GroupClass.ActiveManagedVerified:
                    bool sourceOk;
                    // Called here only for its ok flag; the text is produced again for the
                    // evidence list. A managed group whose launcher files cannot be confirmed is
                    // reported as Unknown rather than Ok.
                    SourceStatus(ctx, g, out sourceOk);
                    f = ctx.New(this, Key(g), subject + " is running under the cleanup launcher",
                        sourceOk ? FindingStatus.Ok : FindingStatus.Unknown, Severity.None);
                    f.Summary = "Active work (" + size + "). " + g.OwnerNote + ". Windows will end this whole process tree " +
                                "when its launcher ends" + (sourceOk ? "." : ", but the launcher files on disk could not be confirmed " +
                                "as the verified version.");
                    // A null proposal leads to the branch that offers no stop and lists the
                    // group's JobForeign entries as the reason.
                    ProposedAction stop = ProcessStopper.ProposeManaged(g);
                    if (stop != null)
                    {
                        f.NextStep = "Nothing needed. To stop it, end it where you started it; it can also be stopped " +
                                     "from \"Review available fixes\" if you select it yourself.";
                        // Links the action to this finding's key so the fix refers back to this
                        // group.
                        stop.FindingKey = f.Key;
                        f.Actions.Add(stop);
                    }
                    else
                    {
                        f.NextStep = "Nothing needed. To stop it, end it where you started it. This tool does not offer to " +
                                     "stop it because the launcher's job also contains something that is not a development process.";
                        f.Evidence.Add("No stop is offered: the launcher's job also contains " + string.Join(", ", g.JobForeign) + ".");
                    }
                    break;

                // Unverified ownership never gets a stop action; the group's own reasons are
                // appended to show what could not be proven.
                case GroupClass.ActiveManagedUnverified:
                    f = ctx.New(this, Key(g), subject + ": launcher ownership could not be verified",
                        FindingStatus.Unknown, Severity.None);
                    f.Summary = "Active work (" + size + ") that appears to use the cleanup launcher, but ownership through " +
                                "its Job Object could not be proven. " + string.Join(" ", g.Reasons);
                    f.NextStep = "Run the check again. If it stays unverified, stop it where you started it when you are done; " +
                                 "this tool will not stop it.";
                    break;

                case GroupClass.ActiveUnmanaged:
                    // Only a server or preview whose working copy's reference defines a launcher
                    // of the same kind is raised to Attention. Unmanaged work with no matching
                    // launcher is only informational.
                    if ((g.Kind == DevKind.DevServer || g.Kind == DevKind.Preview) && HasLauncherFor(ctx, g))
                    {
                        f = ctx.New(this, Key(g), subject + " is running without the cleanup launcher", FindingStatus.Attention, Severity.Low);
                        f.Summary = "Active work (" + size + "). " + g.OwnerNote + ". It is not owned by a launcher, so it would " +
                                    "keep running if the command that started it ended.";
                        f.NextStep = "Stop it where you started it when you are done. To protect future starts, repair that " +
                                     "working copy's launchers (see Working copies).";
                    }
                    else
                    {
                        f = ctx.New(this, Key(g), subject + " is running", FindingStatus.Info, Severity.None);
                        f.Summary = "Active work (" + size + "). " + g.OwnerNote + ". " +
                                    (g.Kind == DevKind.DevServer || g.Kind == DevKind.Preview
                                        ? "It is running normally and is left alone."
                                        : "Test runs and type checks finish on their own and are left alone.");
                        f.NextStep = "Nothing needed.";
                    }
                    break;

                case GroupClass.LeftoverVerified:
                    // The only Medium severity in this switch. ProposeLeftover's result is used
                    // without a null check, so it must return an action for every LeftoverVerified
                    // group.
                    f = ctx.New(this, Key(g), "Leftover " + g.KindLabel.ToLowerInvariant() + " in " + g.Where, FindingStatus.Attention, Severity.Medium);
                    f.Summary = "This " + g.KindLabel.ToLowerInvariant() + " (" + size + ") is still running although the " +
                                "command that started it has ended. Every process in its tree was identified and belongs to a " +
                                "registered working copy.";
                    f.NextStep = "If you no longer need it, select it under \"Review available fixes\" to stop exactly this tree. " +
                                 "If you started it on purpose, leave it.";
                    ProposedAction leftover = ProcessStopper.ProposeLeftover(g);
                    leftover.FindingKey = f.Key;
                    f.Actions.Add(leftover);
                    break;

                // Any classification not matched above lands here as Unknown, with no action.
                default:
                    f = ctx.New(this, Key(g), subject + " could not be classified", FindingStatus.Unknown, Severity.None);
                    f.Summary = "A " + g.KindLabel.ToLowerInvariant() + " (" + size + ") is running, but who owns it could not " +
                                "be established. " + string.Join(" ", g.Reasons);
                    f.NextStep = "Review it yourself (the details list every process). Unknown ownership is never stopped by this tool.";
                    break;
            }

            // Servers and previews get three numbered verification lines followed by an empty
            // separator line. SourceStatus is evaluated a second time here and its flag is
            // discarded.
            if (g.Kind == DevKind.DevServer || g.Kind == DevKind.Preview)
            {
                f.Evidence.Add("1. Cleanup source verified: " + SourceStatus(ctx, g, out _));
                f.Evidence.Add("2. Running process ownership verified: " + OwnershipStatus(g));
                f.Evidence.Add("3. Shutdown behaviour tested: " + ShutdownStatus(ctx, g));
                f.Evidence.Add("");
            }
            // Three cases for the suffix: a registered worktree names its project; a known path
            // without a worktree gets the NOT registered note; with no path neither suffix is
            // added.
            f.Evidence.Add("Project folder: " + (g.ProjectPath ?? "not established") +
                           (g.ProjectEvidence != null ? " (from the " + g.ProjectEvidence + ")" : "") +
                           (g.Worktree != null ? "; registered working copy of " + g.Worktree.ProjectName
                                               : g.ProjectPath != null ? "; NOT a registered working copy of a configured project" : ""));
            f.Evidence.Add("Launching command: " + (g.OwnerNote ?? "unknown"));
            // The lease line appears only when presence was actually checked; null means
            // unchecked, not absent.
            if (g.LeaseRecordPresent.HasValue)
                f.Evidence.Add("Launcher record (named lease held by the launcher): " +
                               (g.LeaseRecordPresent.Value ? "present" : "NOT present"));
            // Text is built before Distinct, so the same port held by two PIDs appears twice,
            // while a repeated port-and-PID pair appears once.
            f.Evidence.Add("Listening ports: " + (g.Ports.Count == 0 ? "none" :
                string.Join(", ", g.Ports.Select(p => p.Port + " (PID " + p.Pid + ")").Distinct())));

            // Members are matched against the snapshot's set of PIDs that own visible windows.
            var windows = g.Members.Where(m => ctx.Landscape.Snapshot.VisibleWindowPids.Contains(m.Pid)).ToList();
            f.Evidence.Add("Visible windows owned by this tree: " + (windows.Count == 0 ? "none" :
                string.Join(", ", windows.Select(m => m.Name + " PID " + m.Pid))));
            f.Evidence.Add("Memory: about " + Fmt.Bytes(g.PrivateWorkingSet) + " private working set; sum of working sets " +
                           Fmt.Bytes(g.WorkingSet) + " (shared pages are counted more than once, so this is not exact RAM use).");
            foreach (string r in g.Reasons) f.Evidence.Add("Classification: " + r);
            f.Evidence.Add("Processes (" + g.Members.Count + "):");
            // Lists every member, unlike the 12-entry cap on inaccessible processes. Command lines
            // are passed through Redactor.CommandLine with a limit of 150.
            foreach (ProcInfo m in g.Members)
                f.Evidence.Add("  " + m.Name + " PID " + m.Pid + " (parent " + m.ParentPid + "), started " +
                               TimeUtil.Display(m.CreatedUtc) + ", " + Fmt.Bytes(m.PrivateWorkingSet) + "  " +
                               Redactor.CommandLine(m.CommandLine, 150));

            // Structured copy of the key facts. Counts and ports are stored as long, so numbers
            // share one type, and ports are de-duplicated.
            f.Data["kind"] = g.Kind.ToString();
            f.Data["classification"] = g.Class.ToString();
            f.Data["projectPath"] = g.ProjectPath;
            f.Data["processCount"] = (long)g.Members.Count;
            f.Data["privateWorkingSetBytes"] = g.PrivateWorkingSet;
            f.Data["ports"] = g.Ports.Select(p => (object)(long)p.Port).Distinct().ToList();
            return f;
        }

        /// <summary>
        /// Root PID plus the root's creation time, so a later process that reuses the PID gets a
        /// different key. For example, PID 4120 with CreateFileTime T gives "group/4120/T".
        /// </summary>
        private static string Key(DevGroup g) { return "group/" + g.Root.Pid + "/" + g.Root.CreateFileTime; }

        /// <summary>
        /// True only when the group has a registered worktree, its reference is found, and that
        /// reference has a launcher of the group's kind.
        /// </summary>
        private static bool HasLauncherFor(ScanContext ctx, DevGroup g)
        {
            if (g.Worktree == null) return false;
            CleanupReference r = ctx.References.Find(g.Worktree.ReferenceId);
            return r != null && r.Launchers.Any(l => l.Kind == g.Kind);
        }

        /// <summary>
        /// Returns evidence text and sets ok only on the final YES path. It is set to false first
        /// so every early return leaves it false. The checks run in order: registered worktree,
        /// configured reference, report present, Verified state, then file times.
        /// </summary>
        private static string SourceStatus(ScanContext ctx, DevGroup g, out bool ok)
        {
            ok = false;
            if (g.Worktree == null)
                return "UNKNOWN - the project folder is not a registered working copy, so no files were compared.";
            if (string.IsNullOrEmpty(g.Worktree.ReferenceId))
                return "NOT APPLICABLE - no project pack is set for this project, so there is no reference to compare with.";
            WorktreeReport wt = ctx.ReportFor(g.Worktree);
            if (wt == null)
                return "UNKNOWN - this working copy was not inspected in this check.";
            if (wt.State != WtState.Verified)
                return "NO - " + g.Worktree.ShortName + " reads as \"" + wt.StateLabel + "\".";
            // The launcher starts project code; if a launcher file on disk was changed after this session
            // began, the running session may not be the verified version.
            if (g.Launcher != null)
            {
                // A required file written after the launcher process was created makes the answer
                // UNKNOWN even though it matches now. For example, a launcher started at 09:00 and
                // a file saved at 09:30 trips this. Files with no write time are ignored.
                FileFinding newer = wt.Required.FirstOrDefault(x => x.LastWriteUtc.HasValue && x.LastWriteUtc.Value > g.Launcher.CreatedUtc);
                if (newer != null)
                    return "UNKNOWN - the files match the reference now, but " + newer.Ref.Path + " was modified (" +
                           TimeUtil.Display(newer.LastWriteUtc.Value) + ") after this session started, so the running " +
                           "session may have loaded an earlier version.";
            }
            ok = true;
            return "YES - launcher files in " + g.Worktree.ShortName + " match the " + wt.Reference.Label + ".";
        }

        /// <summary>
        /// Checks go from coarse to fine: no profile, no launcher, no job data, then the job
        /// result. A verified job without kill-on-close is PARTLY, because that Windows flag is
        /// what ends the job's processes when its last handle closes.
        /// </summary>
        private static string OwnershipStatus(DevGroup g)
        {
            if (g.Profile == null) return "NO - this process tree was not started through a cleanup launcher.";
            if (g.Launcher == null) return "NO - a managed worker is running but its launcher was not found as its parent.";
            if (g.Job == null) return "UNKNOWN - the Job Object was not examined.";
            if (g.Job.Verified)
                return (g.Job.KillOnClose ? "YES" : "PARTLY") + " - launcher " + g.Launcher.Name + " PID " + g.Launcher.Pid +
                       " holds a Job Object containing worker PID " + g.Worker.Pid + " and " + g.Job.ProcessIds.Count +
                       " process(es) in total; kill-on-close is " + (g.Job.KillOnClose ? "set" : "NOT set") + ".";
            // Access denied gives UNKNOWN rather than NO, since it shows nothing either way. Being
            // inside some job is noted but not accepted as launcher ownership.
            return (g.Job.AccessDenied ? "UNKNOWN" : "NO") + " - " + g.Job.Reason +
                   (g.Job.WorkerInSomeJob ? " The worker is inside some job, but that alone does not show the launcher owns it." : "");
        }

        /// <summary>
        /// Prefers a shutdown test recorded for this profile and exact project path, then one for
        /// the same profile passing null as the project, then reports none. The reference's test
        /// note is appended only to the two answers without any record.
        /// </summary>
        private static string ShutdownStatus(ScanContext ctx, DevGroup g)
        {
            if (g.Profile == null) return "NOT APPLICABLE - there is no launcher to test.";
            WorktreeReport wt = ctx.ReportFor(g.Worktree);
            string note = wt != null && wt.Reference.ShutdownTestNote != null ? " " + wt.Reference.ShutdownTestNote : "";
            if (g.Profile.StopEventFormat == null)
                return "NOT RECORDED - this launcher has no stop signal that this tool could exercise, so its own shutdown path " +
                       "has not been tested by this tool (ending its job from here does not count as a test)." + note;
            // With no history or no project path, the per-copy lookup is skipped and only the
            // second lookup can find a record.
            ShutdownTestRecord direct = ctx.History != null && g.ProjectPath != null
                ? ctx.History.LastShutdownTest(g.Profile.Id, g.ProjectPath) : null;
            if (direct != null)
                return "YES for this working copy - last verified " + TimeUtil.DisplayWithZone(direct.TestedUtc) +
                       " with PC Health Check " + direct.AppVersion + " (" + direct.Method + "; " + direct.Reference + ").";
            ShutdownTestRecord other = ctx.History != null ? ctx.History.LastShutdownTest(g.Profile.Id, null) : null;
            if (other != null)
                return "NOT RECORDED for this working copy. The same kind of session was stopped in an orderly way and " +
                       "verified in " + PathUtil.Friendly(other.Project) + " on " + TimeUtil.DisplayWithZone(other.TestedUtc) +
                       " (" + other.Reference + ").";
            return "NOT RECORDED - no orderly stop of this kind of session has been verified by this tool on this PC yet." + note;
        }
    }

    /// <summary>Intentional helpers and recognised protected software, reported and never touched.</summary>
    public sealed class HelpersCheck : ICheck
    {
        public string Id { get { return "helpers.intentional"; } }
        public string Version { get { return "1"; } }
        public string Title { get { return "Intentional helpers"; } }
        public string Section { get { return "Development processes"; } }

        public string Detection
        {
            get
            {
                return "Codex, Claude, MCP servers, Desktop Commander and the Claude-mem daemon are recognised by program and arguments; " +
                       "security, remote-access, synchronisation and business software by program name. None of them is ever offered for stopping.";
            }
        }

        /// <summary>
        /// Empty because nothing this check reports is ever offered for stopping.
        /// </summary>
        public string[] SupportedRepairs { get { return new string[0]; } }

        /// <summary>
        /// Always adds exactly one Info finding, even when nothing was seen. Its evidence lists
        /// each helper group, protected names with repeat counts, up to 8 unclassified Node
        /// processes and the inaccessible count.
        /// </summary>
        public void Run(ScanContext ctx, List<Finding> findings)
        {
            var land = ctx.Landscape;
            Finding f = ctx.New(this, "helpers", "Intentional helpers and protected software are left alone", FindingStatus.Info, Severity.None);
            // Sums processes across helper groups, not groups. The "none seen" wording requires
            // both this sum and the protected list to be zero.
            int hcount = land.Helpers.Sum(h => h.Count);
            f.Summary = hcount == 0 && land.Protected.Count == 0
                ? "No Codex, Claude, MCP, Desktop Commander or Claude-mem helpers were seen running."
                : "Recognised " + Fmt.Plural(hcount, "helper process", "helper processes") +
                  " (Codex, Claude, MCP servers, Desktop Commander, Claude-mem) and " +
                  Fmt.Plural(land.Protected.Count, "protected process", "protected processes") +
                  ". These are intentional and are never stopped or changed by this tool.";
            f.NextStep = "Nothing needed.";
            foreach (HelperGroup h in land.Helpers)
                f.Evidence.Add(h.Label + ": " + Fmt.Plural(h.Count, "process", "processes") + ", about " + Fmt.Bytes(h.PrivateWorkingSet) + " private working set");
            if (land.Protected.Count > 0)
                f.Evidence.Add("Protected (never touched): " + string.Join(", ", land.Protected.GroupBy(p => p.Name).OrderBy(x => x.Key)
                    .Select(x => x.Key + (x.Count() > 1 ? " x" + x.Count() : ""))));
            if (land.UnclassifiedNode.Count > 0)
            {
                f.Evidence.Add("Other Node.js processes that match no rule (not touched): " + land.UnclassifiedNode.Count);
                // Only the first 8 are listed, with command lines shortened to 130 by
                // Redactor.CommandLine; the total count above still covers all of them.
                foreach (ProcInfo n in land.UnclassifiedNode.Take(8))
                    f.Evidence.Add("  " + n.Name + " PID " + n.Pid + ", " + Fmt.Bytes(n.PrivateWorkingSet) + "  " + Redactor.CommandLine(n.CommandLine, 130));
            }
            if (land.InaccessibleCount > 0)
                f.Evidence.Add(land.InaccessibleCount + " process(es) in your session could not be inspected; their details are unavailable, not assumed healthy.");
            findings.Add(f);
        }
    }
}

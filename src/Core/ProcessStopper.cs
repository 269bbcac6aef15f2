/*
 * Stops development processes that the user selected, by one of two routes: a launcher-owned
 * session whose Windows Job Object is re-verified (StopManaged), or an orphaned tree that is
 * re-classified from scratch (StopLeftover). ProposeManaged and ProposeLeftover capture the
 * reviewed processes as identities (PID plus creation time) in a target object and describe the
 * steps. The stop methods later receive that target and compare it with a fresh snapshot, refusing
 * when the two no longer agree. Both stop methods pin handles, end processes, then check exit
 * through those handles and re-read port listeners. Each returns an ActionResult built from Step,
 * Verify and Finish calls, and disposes every handle it opened in a finally block.
 */
namespace PCHealthCheck.Core {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;

    // Stops development processes. Two paths, both behind an explicit user selection
    // and both re-verified at the last moment.
    //
    // ACTIVE MANAGED SESSION  (a dev launcher and its descendants, verified to be in a
    // Windows Job Object - ownership measured, not guessed):
    //   orderly stop:  ask the launcher through its own out-of-band stop signal
    //   (the same signal its own stop command uses), wait up to GracefulWaitMs,
    //   verify ownership again, then
    //   forced stop:   end exactly the processes in that one Job Object.
    //   No broad kill-by-image-name is ever used.
    //
    // LEFTOVER TREE  (a dev program tree whose launching "npm run dev" has exited):
    //   re-classify, verify every handle, put the processes into a containment job,
    //   terminate them, then report any process the tree started after it was
    //   inspected; such a process is left running.
    //
    // After either path the tool verifies every process exited, the job is empty,
    // and the ports are free. Every failure is reported as-is.
    public sealed class ProcessStopper {
        /// <summary>
        /// Stamped as RepairId on both the proposal and the result, which ties a ProposedAction to
        /// the stop method that carries it out.
        /// </summary>
        public const string StopManagedId = "process.stop-managed-session";
        public const string StopLeftoverId = "process.stop-leftover-tree";

        /// <summary>
        /// Collaborators are public, writable fields, so a caller can swap any of them before
        /// calling a stop method; every snapshot, port read, job check and kill goes through them.
        /// </summary>
        public ProcessReader Reader = new ProcessReader();
        public PortReader Ports = new PortReader();
        public JobInspector Inspector = new JobInspector();
        public ProcessOps Ops = new ProcessOps();
        public LaunchRecords Records = new LaunchRecords();
        public RoleRules Rules = RoleRules.Default();
        /// <summary>
        /// The default returns an empty list; the result is passed to DevLandscape.Analyze when
        /// StopLeftover re-classifies the tree.
        /// </summary>
        public Func<List<WorktreeRef>> Worktrees = delegate() { return new List<WorktreeRef>(); };

        /// <summary>
        /// Timeouts are in milliseconds; only the wait that follows the stop signal can be cut
        /// short by the cancellation token.
        /// </summary>
        public int GracefulWaitMs = 30000;   // after asking the launcher to stop
        public int ForcedWaitMs = 15000;     // after ending its job (kill is immediate; this is a safety net)
        /// <summary>
        /// Used after the forced or orderly phase to wait for the launcher itself, whichever path
        /// ran.
        /// </summary>
        public int LauncherExitWaitMs = 15000;

        /// <summary>
        /// Identity key: PID 1234 with creation time T gives "1234:T", so a reused PID with a
        /// different start time never matches a reviewed process.
        /// </summary>
        static string Key(ProcIdentity p) { return p.Pid + ":" + p.CreateFileTime; }

        // ==================================================================== managed

        // A process in the live job that the user did not review is accepted only if it
        // sits in the worker's own process tree: the task started it after the review.
        // Anything else refuses the whole action.
        public ActionResult StopManaged(ManagedStopTarget t, CancellationToken token) {
            // Every return below goes through r.Finish with an outcome, so the result always
            // carries a final state and message.
            ActionResult r = new ActionResult { RepairId = StopManagedId, Title = "Stop " + t.Label, StartedUtc = DateTime.UtcNow };
            ManagedProfile profile = Rules.Profile(t.ProfileId);
            // Refuses before any handle is opened, so an unknown profile leaves nothing to clean
            // up.
            if (profile == null) return r.Finish(ActionOutcome.Refused, "This kind of session is not supported by this version.");

            // Declared outside the try so the finally block can dispose whatever was opened on any
            // early return.
            List<SafeKernelHandle> processHandles = new List<SafeKernelHandle>();
            List<ProcInfo> pinned = new List<ProcInfo>();
            SafeKernelHandle launcher = null;
            SafeKernelHandle job = null;
            try {
                // --- verify ownership again, right now ---
                JobEvidence jev;
                // A null job means the launcher's ownership did not verify; jev.Reason explains
                // why. jev also supplies the job's PIDs and its kill-on-close flag, which are used
                // further down.
                job = Inspector.OpenOwnedJob(t.Launcher, t.Worker, out jev);
                if (job == null) {
                    // RescanNeeded tells the caller that its earlier view of the processes is out
                    // of date.
                    r.RescanNeeded = true;
                    return r.Finish(ActionOutcome.Refused, "Nothing was stopped: ownership could not be verified again. " + jev.Reason + " Run the check again.");
                }
                r.Step("Verified again: launcher " + t.Launcher + " holds the Job Object that contains worker PID " + t.Worker.Pid +
                    " (" + jev.ProcessIds.Count + " process(es) in the job, kill-on-close " + (jev.KillOnClose ? "set" : "NOT set") + ").");

                // Taken after the job is verified; it supplies PID lookups, the worker's current
                // tree and the current Windows session.
                ProcessSnapshot now = Reader.Take();

                // Launcher handle, kept open to the end so its exit can be awaited.
                string lerr;
                // SYNCHRONIZE allows waiting on exit; no terminate right is requested because the
                // launcher is never ended directly.
                launcher = Ops.OpenVerified(t.Launcher, Native.SYNCHRONIZE | Native.PROCESS_QUERY_LIMITED_INFORMATION, out lerr);
                if (launcher == null) {
                    r.RescanNeeded = true;
                    return r.Finish(ActionOutcome.Refused, "Nothing was stopped: " + lerr + " Run the check again.");
                }

                // Every process that the user reviewed. Anything else in the live job is a
                // newly started process and is handled explicitly below, never blindly.
                HashSet<string> okSet = new HashSet<string>();
                foreach (var m in t.Members) okSet.Add(Key(m));
                // If the worker is no longer in the snapshot, the task tree is empty, so any
                // unreviewed process in the job leads to a refusal.
                ProcInfo workerNow = now.Find(t.Worker);
                HashSet<int> taskTree = workerNow == null
                    ? new HashSet<int>()
                    : new HashSet<int>(Array.ConvertAll<ProcInfo, int>(now.Tree(workerNow).ToArray(), delegate(ProcInfo p) { return p.Pid; }));

                // Pin targets from the CURRENT job membership. Each handle is opened right
                // now and is then checked to be a member of the verified job.
                List<string> noted = new List<string>();
                // Walks the PIDs the job reports now rather than the reviewed list, so a process
                // added after the review is examined too.
                foreach (int pid in jev.ProcessIds) {
                    ProcInfo p;
                    // A PID that is missing from the snapshot has exited since the job was read
                    // and is skipped.
                    if (!now.ByPid.TryGetValue(pid, out p)) continue;   // gone on its own since the check
                    string resErr;
                    // Opened by exact identity without terminate rights; ending happens through
                    // the job handle, not through these handles.
                    SafeKernelHandle h = Ops.OpenVerified(p.Identity, Native.SYNCHRONIZE | Native.PROCESS_QUERY_LIMITED_INFORMATION, out resErr);
                    if (h == null) {
                        // Only an error message containing "no longer running" counts as a process
                        // that exited; any other open failure refuses the whole action.
                        if (resErr.Contains("no longer running")) continue;
                        r.RescanNeeded = true;
                        return r.Finish(ActionOutcome.Refused, "Nothing was stopped: " + resErr + " Run the check again.");
                    }
                    bool member;
                    // A failed membership query is treated the same as not being a member, so a
                    // reused PID now outside the job is dropped without affecting the action.
                    if (!Native.IsProcessInJob(h, job, out member) || !member) {
                        h.Dispose();
                        continue;
                    }

                    // Checks run in order and the first match decides: protected or helper,
                    // another session, not a development program, then reviewed or inside the task
                    // tree.
                    ProcRole role = Rules.Classify(p);
                    string why = null;
                    if (role == ProcRole.Protected || RoleRules.IsHelper(role)) why = "is protected or an intentional helper";
                    else if (p.SessionId != now.CurrentSessionId) why = "belongs to another Windows session (services are never stopped)";
                    else if (!RoleRules.IsDevelopmentProgram(p, role)) why = "is not a development process, so this tool will not end the job it is in";
                    else if (!okSet.Contains(Key(p.Identity))) {
                        // Example: reviewed {node 100}; PID 140 is in the worker's tree but not
                        // reviewed, so it is noted and stopped; PID 150 is outside that tree, so
                        // the action is refused.
                        if (taskTree.Contains(p.Pid)) {
                            noted.Add(p.Name + " PID " + p.Pid);   // started by the task after review; allowed
                        } else why = "was not part of the session you reviewed and was not started by it";
                    }
                    // Nothing has been signalled yet, so a refusal here leaves every process
                    // running; handles pinned earlier are disposed in finally.
                    if (why != null) {
                        h.Dispose();
                        r.RescanNeeded = true;
                        return r.Finish(ActionOutcome.Refused, "Nothing was stopped: the launcher's job contains " + p.Describe() +
                            ", which " + why + ". Run the check again.");
                    }
                    processHandles.Add(h);
                    pinned.Add(p);
                }

                HashSet<int> memberPids = new HashSet<int>(Array.ConvertAll<ProcInfo, int>(pinned.ToArray(), delegate(ProcInfo m) { return m.Pid; }));
                // A fresh listener read filtered to the pinned PIDs gives distinct, sorted ports;
                // they are later re-checked by port number only.
                List<int> portsBefore = Ports.Listeners().Where(delegate(PortEntry pe) { return memberPids.Contains(pe.Pid); }).Select(delegate(PortEntry pe) { return pe.Port; }).Distinct().OrderBy(delegate(int x) { return x; }).ToList();

                r.Step("Processes to stop (exactly the launcher's job): " + (pinned.Count == 0 ? "none running" : string.Join(", ", Array.ConvertAll<ProcInfo, string>(pinned.ToArray(), delegate(ProcInfo m) { return m.Name + " PID " + m.Pid; }))) + ".");
                if (noted.Count > 0) r.Step("Started by the session since you reviewed it (development processes inside its own tree): " + string.Join(", ", noted) + ".");
                if (portsBefore.Count > 0) r.Step("Ports they listen on: " + string.Join(", ", portsBefore) + ".");

                // orderlyDone means every pinned process exited, requested means the stop signal
                // was sent, and orderlyConfirmed means the exit followed that signal; only the
                // last one is reported as OrderlyStop.
                bool orderlyDone = false;
                bool requested = false;
                bool orderlyConfirmed = false;

                // --- 1. orderly stop, out of band (the same signal the launcher's own stop command uses) ---
                if (profile.StopEventFormat != null && t.ProjectPath != null) {
                    // Once released, the job must be reopened through OpenOwnedJob before any
                    // forced stop, and it is not counted again during verification.
                    job.Dispose(); job = null;   // no longer needed for ownership; the pinned handles remain in use
                    // The event name is the profile's format string filled with the key that
                    // ManagedProfile.ProjectKey derives from the project path.
                    string evName = string.Format(profile.StopEventFormat, ManagedProfile.ProjectKey(t.ProjectPath));
                    string serr;
                    if (Records.SignalEvent(evName, out serr)) {
                        requested = true;
                        r.Step("Asked the launcher to stop through its own stop signal (the same signal its stop command uses).");
                        // A false result with the token set is treated as cancellation; a false
                        // result without it falls through to the forced stop.
                        orderlyDone = Ops.WaitAllExited(processHandles, GracefulWaitMs, token);
                        if (orderlyDone) orderlyConfirmed = true;
                        else if (token.IsCancellationRequested) {
                            // Cancelled after the signal: the report states how many processes
                            // exited, and no forced stop follows.
                            int exitedNow = processHandles.Count(delegate(SafeKernelHandle h) { return Ops.HasExited(h); });
                            return r.Finish(ActionOutcome.Cancelled, "The launcher was asked to stop, then you cancelled before the result was confirmed. " + exitedNow + " of " + processHandles.Count + " process(es) had exited. Run the check again to see the current state.");
                        } else r.Step("The orderly stop did not finish within " + (GracefulWaitMs / 1000) + " seconds.");
                    } else r.Step("Orderly stop not available: " + serr);
                } else r.Step("This launcher has no out-of-band stop signal (it is normally stopped with Ctrl+C in its own terminal).");

                // --- 2. forced stop of exactly the job that was verified ---
                if (!orderlyDone) {
                    // This is the last point where cancellation is honoured; the message depends
                    // on whether the signal had already been sent.
                    if (token.IsCancellationRequested) return r.Finish(ActionOutcome.Cancelled, requested ? "The launcher was asked to stop and had not finished; you cancelled before a forced stop was attempted. Run the check again to see the current state." : "Cancelled before anything was stopped.");
                    // The job is null only when it was released for the orderly stop, so it has to
                    // be reopened and re-verified before termination.
                    if (job == null) {
                        JobEvidence recheck;
                        job = Inspector.OpenOwnedJob(t.Launcher, t.Worker, out recheck);
                        if (job == null) {
                            // Verification is no longer possible. Give the processes a few
                            // more seconds: if every pinned process has exited, report that
                            // rather than "still running".
                            orderlyDone = Ops.WaitAllExited(processHandles, 5000, CancellationToken.None);
                            // Counts as an orderly stop only if the signal was actually sent;
                            // otherwise the processes simply exited on their own.
                            if (orderlyDone) orderlyConfirmed = requested;
                            else {
                                r.RescanNeeded = true;
                                int stillRunning = processHandles.Count(delegate(SafeKernelHandle h) { return !Ops.HasExited(h); });
                                // Partial when a signal went out and may have stopped something;
                                // Refused when nothing was attempted.
                                return r.Finish(requested ? ActionOutcome.Partial : ActionOutcome.Refused, "No forced stop was attempted because ownership could not be verified again (" + recheck.Reason + "). " + stillRunning + " of " + processHandles.Count + " process(es) are still running. Run the check again.");
                            }
                        }
                    }
                    if (!orderlyDone) {
                        string jerr;
                        // A failed termination returns Failed right away, skipping the exit, job,
                        // launcher and port checks.
                        if (!Ops.TerminateJob(job, out jerr)) return r.Finish(ActionOutcome.Failed, "Windows refused to end the launcher's job: " + jerr);
                        r.Step("Ended the launcher's Job Object, which stops every process in it at once.");
                        // Not cancellable, because the termination has already been issued.
                        orderlyDone = Ops.WaitAllExited(processHandles, ForcedWaitMs, CancellationToken.None);
                    }
                }

                int remaining = processHandles.Count(delegate(SafeKernelHandle h) { return !Ops.HasExited(h); });
                r.Verify(remaining == 0 ? "All " + processHandles.Count + " pinned process(es) have exited." : remaining + " of " + processHandles.Count + " process(es) are STILL RUNNING.");

                // jobCounted is true only when the job handle is still open here, meaning the
                // orderly release did not happen or the job was reopened.
                bool jobEmpty = true, jobCounted = job != null;
                if (job != null) {
                    // A negative count means the count could not be read, which leaves jobEmpty
                    // false.
                    int active = JobInspector.ActiveProcessCount(job);
                    jobEmpty = active == 0;
                    r.Verify(active == 0 ? "The job reports 0 active processes." : active < 0 ? "The job's process count could NOT be read, so an empty job is not confirmed." : "The job STILL reports " + active + " active process(es).");
                    job.Dispose(); job = null;
                }

                // Waits on the launcher no matter how the processes stopped.
                bool launcherGone = Ops.WaitAllExited(new SafeKernelHandle[] { launcher }, LauncherExitWaitMs, CancellationToken.None);
                // A job released for the orderly stop is not counted again; it is empty only once
                // the launcher that held it has gone and kill-on-close has ended what was left.
                if (!jobCounted) jobEmpty = launcherGone && jev.KillOnClose;
                r.Verify(launcherGone ? "The launcher finished on its own" + (orderlyConfirmed ? " (it only does so once its job is empty)." : ".") : "The launcher " + t.Launcher + " is STILL running.");

                // Matched by port number, so another process now listening on a former port still
                // counts as in use.
                List<PortEntry> after = portsBefore.Count == 0 ? new List<PortEntry>() : Ports.Listeners().FindAll(delegate(PortEntry pe) { return portsBefore.Contains(pe.Port); });
                if (portsBefore.Count > 0) r.Verify(after.Count == 0 ? "Ports released: " + string.Join(", ", portsBefore) + "." : "Ports STILL in use: " + string.Join(", ", after.Select(delegate(PortEntry pe) { return pe.Port + " (PID " + pe.Pid + ")"; }).Distinct()) + ".");

                r.OrderlyStop = orderlyConfirmed;
                // Success needs four things: no pinned process left, an empty job, free ports and
                // an exited launcher. When only the launcher remains, the next line gives a milder
                // Partial.
                if (remaining == 0 && jobEmpty && after.Count == 0 && launcherGone) return r.Finish(ActionOutcome.Success, "Stopped and verified: the session's processes have exited" + (portsBefore.Count > 0 ? " and its ports are free." : "."));
                if (remaining == 0 && after.Count == 0 && jobEmpty) return r.Finish(ActionOutcome.Partial, "The session's processes have exited, but its launcher is still running. It normally exits by itself; check again in a moment.");
                return r.Finish(ActionOutcome.Partial, "Not everything is confirmed stopped: " + remaining + " process(es) still running" + (after.Count > 0 ? ", port(s) still in use" : "") + (jobEmpty ? "" : ", job not confirmed empty") + ". Nothing else was touched. Run the check again.");
            } finally {
                // Disposing the pinned and launcher handles ends nothing; termination happened
                // only through the job.
                foreach (SafeKernelHandle h in processHandles) h.Dispose();
                if (launcher != null) launcher.Dispose();
                if (job != null) job.Dispose();
            }
        }

        // ==================================================================== leftover

        public ActionResult StopLeftover(LeftoverStopTarget t, CancellationToken token) {
            // No profile is involved; the tree is found again by its root's identity.
            ActionResult r = new ActionResult { RepairId = StopLeftoverId, Title = "Stop " + t.Label, StartedUtc = DateTime.UtcNow };
            List<SafeKernelHandle> handles = new List<SafeKernelHandle>();
            List<ProcInfo> pinned = new List<ProcInfo>();

            try {
                // --- re-classify from a fresh snapshot ---
                ProcessSnapshot snap = Reader.Take();
                List<PortEntry> ports = Ports.Listeners();
                // The full analysis is run again on the fresh snapshot and ports, so the tree must
                // qualify under the same rules as before.
                Landscape now = DevLandscape.Analyze(snap, ports, Worktrees(), Rules, Inspector, Records);
                // The root must match on both PID and creation time; a different process reusing
                // the root PID gives a refusal.
                DevGroup g = now.Groups.FirstOrDefault(delegate(DevGroup x) { return x.Root.Pid == t.Root.Pid && x.Root.CreateFileTime == t.Root.CreateFileTime; });
                if (g == null) { r.RescanNeeded = true; return r.Finish(ActionOutcome.Refused, "Nothing was stopped: the process tree that was reviewed no longer exists in that form (" + t.Root + "). Run the check again."); }
                // Only a tree classed LeftoverVerified now may be stopped; the current reasons are
                // quoted in the refusal.
                if (g.Class != GroupClass.LeftoverVerified) { r.RescanNeeded = true; return r.Finish(ActionOutcome.Refused, "Nothing was stopped: this tree no longer qualifies as a verified leftover. " + string.Join(" ", g.Reasons.ToArray()) + " Run the check again."); }
                r.Step("Verified again: " + string.Join(" ", g.Reasons.ToArray()));

                // Every approved member; anything else in the tree right now is a
                // development process the task started after it was reviewed and is
                // stopped too, as long as it passes exactly the same verification.
                HashSet<string> approved = new HashSet<string>();
                foreach (var m in t.Members) approved.Add(Key(m));
                // Unlike the managed path, unreviewed members do not cause a refusal, because they
                // already passed the re-analysis as group members.
                List<ProcInfo> newlyStarted = g.Members.Where(delegate(ProcInfo m) { return !approved.Contains(Key(m.Identity)); }).ToList();
                if (newlyStarted.Count > 0) r.Step("Started by the tree since you reviewed it (development processes): " + string.Join(", ", newlyStarted.ConvertAll<string>(delegate(ProcInfo m) { return m.Name + " PID " + m.Pid; }).ToArray()) + ".");

                // Last cancellation check; from here on the method runs to the end and ignores the
                // token.
                if (token.IsCancellationRequested) return r.Finish(ActionOutcome.Cancelled, "Cancelled before anything was stopped.");

                // --- pin every handle: re-open by exact identity ---
                foreach (ProcInfo m in g.Members) {
                    string oerr;
                    // PROCESS_TERMINATE allows a direct kill, and PROCESS_SET_QUOTA together with
                    // PROCESS_TERMINATE is what Windows requires to assign a process to a job.
                    SafeKernelHandle h = Ops.OpenVerified(m.Identity, Native.SYNCHRONIZE | Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.PROCESS_TERMINATE | Native.PROCESS_SET_QUOTA, out oerr);
                    if (h == null) {
                        // The same message-text rule as in StopManaged: only "no longer running"
                        // is skipped, and any other failure refuses before anything is ended.
                        if (oerr.Contains("no longer running")) continue;
                        r.RescanNeeded = true;
                        return r.Finish(ActionOutcome.Refused, "Nothing was stopped: " + oerr + " Without access to every process in the tree the action is not attempted.");
                    }
                    handles.Add(h);
                    pinned.Add(m);
                }

                HashSet<int> pids = new HashSet<int>(Array.ConvertAll<ProcInfo, int>(pinned.ToArray(), delegate(ProcInfo p) { return p.Pid; }));
                // Taken from the listener read used for classification, not from a new read, so it
                // matches what was analysed.
                List<int> portsBefore = ports.Where(delegate(PortEntry pe) { return pids.Contains(pe.Pid); }).Select(delegate(PortEntry pe) { return pe.Port; }).Distinct().OrderBy(delegate(int x) { return x; }).ToList();

                r.Step("Processes to stop: " + string.Join(", ", Array.ConvertAll<ProcInfo, string>(pinned.ToArray(), delegate(ProcInfo p) { return p.Name + " PID " + p.Pid; })) + ".");

                // Problems do not abort the stop; they are collected and decide the outcome at the
                // end.
                List<string> errors = new List<string>();

                // --- contain first, so children started in the gap cannot escape ---
                using (SafeKernelHandle containment = Ops.CreateContainmentJob()) {
                    List<int> direct = new List<int>();
                    // Example: four handles, and assignment fails only for index 2, so direct
                    // holds [2] and three processes are ended through the job.
                    for (int i = 0; i < handles.Count; i++) if (containment == null || !Ops.AssignToJob(containment, handles[i])) direct.Add(i);
                    // The containment job is terminated only if at least one process was assigned
                    // to it.
                    if (containment != null && direct.Count < handles.Count) {
                        string terr;
                        if (!Ops.TerminateJob(containment, out terr)) errors.Add("ending the containment job failed: " + terr);
                    }
                    foreach (int i in direct) {
                        string terr;
                        if (!Ops.Terminate(handles[i], out terr)) errors.Add(pinned[i].Name + " PID " + pinned[i].Pid + ": " + terr);
                    }
                    // The wait result is ignored; the HasExited checks further down decide the
                    // outcome.
                    Ops.WaitAllExited(handles, ForcedWaitMs, CancellationToken.None);
                    r.Step("Ended " + (handles.Count - direct.Count) + " process(es) through a containment job" + (direct.Count > 0 ? " and " + direct.Count + " directly through their pinned handles." : "."));
                }

                // --- children born late: previous handles only cover processes that
                //     already existed; a child created between snapshot and termination may
                //     not be in the containment job, so it is reported instead of ended.
                ProcessSnapshot after = Reader.Take();
                // lo is the snapshot time in FILETIME units (100-nanosecond ticks), the same units
                // as CreateFileTime.
                long lo = snap.TakenUtc.ToFileTimeUtc();
                foreach (ProcInfo p in after.All) {
                    // 10 * 1000000 ticks is one second, so a process created up to one second
                    // before the snapshot is still examined.
                    if (p.CreateFileTime < lo - 10 * 1000000L) continue;   // more than 1s before the snapshot: did not exist then
                    // The parent is matched by PID only, against the pinned list.
                    bool childOfMember = pinned.Exists(delegate(ProcInfo m) { return m.Pid == p.ParentPid; });
                    bool isMember = pinned.Exists(delegate(ProcInfo m) { return m.Pid == p.Pid && m.CreateFileTime == p.CreateFileTime; });
                    // A late child is reported and not ended; the entry in errors keeps the
                    // outcome from being Success.
                    if (childOfMember && !isMember) {
                        errors.Add(p.Describe() + " appears to have been started by the tree after it was inspected; it was left running. Run the check again.");
                    }
                }

                // --- verify ---
                List<string> still = new List<string>();
                // Exit is read through the pinned handles, so a reused PID cannot look like a
                // process that is still running.
                for (int i = 0; i < handles.Count; i++) if (!Ops.HasExited(handles[i])) still.Add(pinned[i].Name + " PID " + pinned[i].Pid);
                r.Verify(still.Count == 0 ? "All " + handles.Count + " process(es) in the tree have exited." : "STILL RUNNING: " + string.Join(", ", still.ToArray()) + ".");
                // A fresh listener read this time, matched by port number.
                List<PortEntry> portsAfter = portsBefore.Count == 0 ? new List<PortEntry>() : Ports.Listeners().FindAll(delegate(PortEntry pe) { return portsBefore.Contains(pe.Port); });
                if (portsBefore.Count > 0) r.Verify(portsAfter.Count == 0 ? "Ports released: " + string.Join(", ", portsBefore) + "." : "Ports STILL in use: " + string.Join(", ", portsAfter.Select(delegate(PortEntry pe) { return pe.Port + " (PID " + pe.Pid + ")"; }).Distinct()) + ".");
                foreach (string e in errors) r.Step("Problem: " + e);

                // With no pinned handles, because every member had already exited, still is empty
                // and the outcome depends only on ports and errors.
                if (still.Count == 0 && portsAfter.Count == 0 && errors.Count == 0) return r.Finish(ActionOutcome.Success, "Stopped and verified: the leftover process tree has exited" + (portsBefore.Count > 0 ? " and its ports are free." : "."));
                // Failed only when at least one handle was pinned and every one of them is still
                // running.
                if (handles.Count > 0 && still.Count == handles.Count) return r.Finish(ActionOutcome.Failed, "Nothing could be stopped: " + string.Join("; ", errors.ToArray()));
                return r.Finish(ActionOutcome.Partial, "Only part of the tree stopped. Still running: " + (still.Count == 0 ? "none" : string.Join(", ", still.ToArray())) + (portsAfter.Count > 0 ? ". Ports still in use: " + string.Join(", ", portsAfter.Select(delegate(PortEntry pe) { return pe.Port; }).Distinct()) : "") + (errors.Count > 0 ? ". Problems: " + string.Join("; ", errors.ToArray()) : "."));
            } finally {
                // Disposing the handles ends nothing; the processes were ended above.
                foreach (SafeKernelHandle h in handles) h.Dispose();
            }
        }

        // ==================================================================== proposals

        public static ProposedAction ProposeManaged(DevGroup g) {
            // Returns null when the job is unverified or holds foreign processes, so no managed
            // stop is offered for such a group.
            if (g.Job == null || !g.Job.Verified || g.JobForeign.Count > 0) return null;
            // Members comes from the job's current content rather than the tree; StopManaged
            // checks the live job against this set.
            ManagedStopTarget t = new ManagedStopTarget {
                ProfileId = g.Profile.Id,
                Label = g.KindLabel.ToLowerInvariant() + " in " + g.Where,
                ProjectPath = g.ProjectPath,
                Launcher = g.Launcher.Identity,
                Worker = g.Worker.Identity,
                Members = new List<ProcIdentity>(Array.ConvertAll<ProcInfo, ProcIdentity>(g.JobMembers.ToArray(), delegate(ProcInfo m) { return m.Identity; })),
                Ports = g.Ports.Select(delegate(PortEntry p) { return p.Port; }).Distinct().ToList(),
            };
            // The same condition StopManaged uses to decide whether to send the signal, which
            // keeps the numbered steps in line with what will run.
            bool graceful = g.Profile.StopEventFormat != null && g.ProjectPath != null;
            // Built from the tree's members, so a job member that is missing from it is flagged as
            // having lost its parent.
            HashSet<int> memberPids = new HashSet<int>(Array.ConvertAll<ProcInfo, int>(g.Members.ToArray(), delegate(ProcInfo m) { return m.Pid; }));

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("WHAT WILL HAPPEN");
            sb.AppendLine("1. Re-verify that launcher " + g.Launcher.Describe() + " owns the session through its Windows Job Object, and that the job still holds the processes listed below.");
            if (graceful) {
                sb.AppendLine("2. Ask the launcher to stop through its own stop signal" + (string.IsNullOrWhiteSpace(g.Profile.StopCommandHint) ? "." : " (what '" + g.Profile.StopCommandHint + "' does).") );
                sb.AppendLine("3. Wait up to 30 seconds. Only if it has not stopped: verify ownership once more and end exactly the processes in that Job Object.");
            } else {
                sb.AppendLine("2. End exactly the processes in that Job Object. This launcher has no out-of-band stop signal; the effect is the same as closing its terminal. The launcher then finishes on its own.");
            }
            // Numbering shifts by one when there is no graceful step.
            sb.AppendLine((graceful ? "4" : "3") + ". Verify that every process exited and that the ports are free.");
            sb.AppendLine("If the job then contains anything other than these processes and development processes they started, nothing is stopped.");
            sb.AppendLine();
            sb.AppendLine("PROCESSES IN THE LAUNCHER'S JOB RIGHT NOW (" + g.JobMembers.Count + ") - these are what will be stopped");
            foreach (ProcInfo m in g.JobMembers)
                sb.AppendLine("  " + m.Describe() + "  " + Fmt.Bytes(m.PrivateWorkingSet) + (memberPids.Contains(m.Pid) ? "" : "  [in the job, but its parent has exited]") + "  " + Redactor.CommandLine(m.CommandLine, 90));
            sb.AppendLine("NOT stopped directly: launcher " + g.Launcher.Name + " PID " + g.Launcher.Pid + " and the command that started it (they finish by themselves).");
            if (t.Ports.Count > 0) sb.AppendLine("PORTS: " + string.Join(", ", t.Ports));
            sb.AppendLine("PROJECT: " + (g.ProjectPath ?? "(unknown)"));
            sb.AppendLine();
            sb.AppendLine("This is ACTIVE work. " + g.OwnerNote);
            // Target carries the ManagedStopTarget that StopManaged later receives; CanRollBack is
            // false because ending processes cannot be undone.
            return new ProposedAction {
                RepairId = StopManagedId, ShortLabel = "running " + t.Label, Title = "Stop the running " + t.Label, Description = sb.ToString(),
                Warning = "This stops active work. Anything it was compiling or serving is interrupted and cannot be undone.",
                StopsProcesses = true, CanRollBack = false, Target = t,
            };
        }

        public static ProposedAction ProposeLeftover(DevGroup g) {
            // Root identity and member identities are what StopLeftover compares against its fresh
            // classification.
            LeftoverStopTarget t = new LeftoverStopTarget {
                Label = "leftover " + g.KindLabel.ToLowerInvariant() + " in " + g.Where,
                ProjectPath = g.ProjectPath,
                Root = g.Root.Identity,
                Members = new List<ProcIdentity>(Array.ConvertAll<ProcInfo, ProcIdentity>(g.Members.ToArray(), delegate(ProcInfo m) { return m.Identity; })),
                Ports = g.Ports.Select(delegate(PortEntry p) { return p.Port; }).Distinct().ToList(),
            };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("WHAT WILL HAPPEN");
            sb.AppendLine("1. Classify the tree again from scratch. If it no longer qualifies as a verified leftover, nothing is stopped.");
            // Describes the pinning loop in StopLeftover, where any open failure other than an
            // exited process refuses the action.
            sb.AppendLine("2. Open a handle to every process below and confirm each is still the same process (id + start time). If any cannot be opened, nothing is stopped.");
            sb.AppendLine("3. End these processes (there is no orderly stop for a tree whose launching command is gone).");
            sb.AppendLine("4. Verify that every process exited and that the ports are free.");
            sb.AppendLine();
            sb.AppendLine("PROCESSES (" + g.Members.Count + ")");
            // Lists the tree's members, which after re-classification are the processes the
            // containment job ends.
            foreach (ProcInfo m in g.Members) sb.AppendLine("  " + m.Describe() + "  " + Fmt.Bytes(m.PrivateWorkingSet) + "  " + Redactor.CommandLine(m.CommandLine, 110));
            if (t.Ports.Count > 0) sb.AppendLine("PORTS: " + string.Join(", ", t.Ports));
            sb.AppendLine("PROJECT: " + (g.ProjectPath ?? "(unknown)"));
            sb.AppendLine();
            sb.AppendLine("WHY IT IS CONSIDERED LEFTOVER");
            sb.AppendLine("  " + g.OwnerNote);
            foreach (string reason in g.Reasons) sb.AppendLine("  " + reason);
            // Target carries the LeftoverStopTarget to StopLeftover; the warning reflects that
            // nothing here can be undone.
            return new ProposedAction {
                RepairId = StopLeftoverId, ShortLabel = t.Label, Title = "Stop the " + t.Label, Description = sb.ToString(),
                Warning = "Ending a process cannot be undone. If you started this on purpose and still use it, leave it unselected.",
                StopsProcesses = true, CanRollBack = false, Target = t,
            };
        }
    }
}

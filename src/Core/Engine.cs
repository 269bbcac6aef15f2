/*
 * Coordinates three long-running operations: a scan of every registered check, a batch of approved
 * repair actions, and a timed memory observation. Each returns null if the operation gate refuses
 * entry, and each runs under a token linked to both the caller's token and an engine-wide lifetime
 * token. A scan runs each check on its own long-running task with a per-check timeout. Timeouts,
 * failures and cancellations become "not checked" findings, and the result is then summarized and
 * saved to history. Worktrees from the last scan are shared with the process stopper, action
 * execution and the repair's active-use probe, and Shutdown cancels everything and waits for
 * tracked work before reporting whether it ended clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// The checking machine. Runs the checks, shows progress, stops what a check timed out on,
    /// repairs safely, and remembers what it did.
    /// </summary>
    public sealed class Engine : IDisposable
    {
        public readonly AppPaths Paths;
        public readonly Settings Settings;
        public readonly HistoryStore History;
        public readonly WorktreeRepair Repair;

        /// <summary>When an action stops processes, the proposal is not acted on if it is older than this.</summary>
        public static TimeSpan ProposalLifetime = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Lets the caller adjust the scan context before the checks run.
        /// </summary>
        public Action<ScanContext> ConfigureContext;

        public ScanResult LastScan { get; private set; }
        public ReferenceStore References { get; private set; }

        /// <summary>
        /// Shared by every GitClient a scan creates. A timed-out check triggers KillAll on it,
        /// which ends all of its children, not only those of that check.
        /// </summary>
        public readonly ChildRunner Runner = new ChildRunner();
        public readonly OperationGate Gate = new OperationGate();
        public readonly ProcessStopper Stopper = new ProcessStopper();

        /// <summary>
        /// Checks run in list order, and the list's count is the total reported in scan progress.
        /// </summary>
        public List<ICheck> Checks = CheckRegistry.All();

        /// <summary>
        /// Replaced only when a scan finds at least one worktree, so a scan that finds none keeps
        /// the previous list. Read by the stopper, by stop actions and by ActiveUse.
        /// </summary>
        private List<WorktreeRef> lastWorktrees = new List<WorktreeRef>();
        /// <summary>
        /// Check tasks that were still running three seconds after being cancelled. Access is
        /// locked because Shutdown reads the list too, and it waits on these tasks.
        /// </summary>
        private readonly List<Task> abandoned = new List<Task>();
        /// <summary>
        /// Linked into every operation's token, so cancelling it in Shutdown stops scans, actions
        /// and observations alike.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Makes Shutdown do its work at most once, including when it is reached through Dispose.
        /// </summary>
        private bool disposed;

        public Engine(AppPaths paths, Settings settings)
        {
            Paths = paths;
            Settings = settings;
            History = new HistoryStore(paths.HistoryDir, settings.MaxStoredScans, settings.MaxStoredRecords);
            // The repair gets ActiveUse as a delegate so it can ask, at the moment it acts, what
            // is using a worktree.
            Repair = new WorktreeRepair(paths.BackupsDir) { ActiveUse = ActiveUse };
            // The lambda reads the field at each call, so it sees the list a later scan puts in
            // its place.
            Stopper.Worktrees = () => lastWorktrees;
            References = ReferenceStore.Load(paths.ReferencesDir);
            // Rules are built here so the stopper has them before any scan; every scan replaces
            // them.
            Stopper.Rules = RoleRules.Build(References, settings);
        }

        public ScanResult RunScan(IProgress<ScanProgress> progress, CancellationToken userToken)
        {
            // A null result means another operation holds the gate, and callers must handle it.
            if (!Gate.TryEnter("check")) return null;
            try { return RunScanCore(progress, userToken); }
            finally { Gate.Exit(); }
        }

        private ScanResult RunScanCore(IProgress<ScanProgress> progress, CancellationToken userToken)
        {
            // The "N" format gives 32 hex digits without hyphens, of which the first 10 become the
            // id.
            var result = new ScanResult
            {
                ScanId = Guid.NewGuid().ToString("N").Substring(0, 10),
                StartedUtc = DateTime.UtcNow,
                AppVersion = BuildInfo.Version,
                BuildId = BuildInfo.BuildId
            };

            // Cancels when either the user cancels or Shutdown cancels the lifetime token.
            using (var scan = CancellationTokenSource.CreateLinkedTokenSource(userToken, lifetime.Token))
            {
                // Reference data is reloaded so each scan works with the current rules.
                References = ReferenceStore.Load(Paths.ReferencesDir);
                var ctx = new ScanContext
                {
                    Settings = Settings,
                    Paths = Paths,
                    History = History,
                    Repair = Repair,
                    Git = new GitClient(Runner, Settings.GitTimeoutSeconds),
                    References = References,
                    Rules = RoleRules.Build(References, Settings)
                };
                // The hook runs after the defaults are filled in, so it may replace Rules. The
                // next line then hands the stopper whatever rules the scan actually used.
                if (ConfigureContext != null) ConfigureContext(ctx);
                Stopper.Rules = ctx.Rules;

                int done = 0;
                foreach (var check in Checks)
                {
                    var run = new CheckRun { CheckId = check.Id, CheckVersion = check.Version, Title = check.Title };
                    result.Checks.Add(run);

                    // Once cancelled, every remaining check still gets a CheckRun marked NotRun.
                    // That keeps one entry per check, and those entries count as not completed in
                    // Summarize.
                    if (scan.IsCancellationRequested)
                    {
                        run.State = CheckRunState.NotRun;
                        continue;
                    }
                    // Completed is the number of checks already run, so the first report shows 0
                    // of the total.
                    if (progress != null)
                        progress.Report(new ScanProgress { Completed = done, Total = Checks.Count, Message = "Checking " + check.Title.ToLowerInvariant() + "..." });

                    RunOne(check, ctx, run, result, scan);
                    done++;
                }

                // Taken after the loop, so a cancellation during the last check also marks the
                // scan cancelled.
                result.Cancelled = scan.IsCancellationRequested;
                result.Memory = ctx.Memory;

                // Copied, because the context's list belongs to this scan's context.
                if (ctx.Worktrees.Count > 0) lastWorktrees = new List<WorktreeRef>(ctx.Worktrees);
            }

            result.FinishedUtc = DateTime.UtcNow;
            // FinishedUtc must be set first because Summarize writes it into the sub-headline.
            Summarize(result);

            // A history failure is only logged, and the scan result is still stored and returned.
            try { History.Save(ToHistoryEntry(result), ReportWriter.ToJson(result)); }
            catch (Exception ex) { Log.Write("The check could not be saved to history: " + ex.Message); }

            LastScan = result;
            // The final report always shows all checks as done, even when some were marked NotRun.
            if (progress != null) progress.Report(new ScanProgress { Completed = Checks.Count, Total = Checks.Count, Message = result.Headline });
            return result;
        }

        private void RunOne(ICheck check, ScanContext ctx, CheckRun run, ScanResult result, CancellationTokenSource scan)
        {
            // Findings go into a private list and are merged only if the check completes. A
            // timed-out, failed or cancelled check contributes only its single Incomplete finding.
            var local = new List<Finding>();
            var watch = Stopwatch.StartNew();
            // A per-check source, so that a timeout can cancel this check without cancelling the
            // scan.
            using (var checkScope = CancellationTokenSource.CreateLinkedTokenSource(scan.Token))
            {
                // The context is shared by all checks, so its token is reset to the current
                // check's token each time.
                ctx.Token = checkScope.Token;
                Exception failure = null;
                var token = checkScope.Token;
                var task = Task.Factory.StartNew(() =>
                {
                    // The WorkerStarted/WorkerEnded pair is what Shutdown counts in ActiveWorkers.
                    DiagnosticsTracker.WorkerStarted();
                    ctx.BindToken(token);
                    try { check.Run(ctx, local); }
                    // Only a cancellation of this check's own token is a cancellation; one the
                    // check raised by itself is a failure.
                    catch (OperationCanceledException ex) { if (!token.IsCancellationRequested) failure = ex; }
                    catch (Exception ex) { failure = ex; }
                    finally { DiagnosticsTracker.WorkerEnded(); }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                bool completed;
                // Timeout is in milliseconds; for example 60 seconds gives 60000. If the scan
                // token is cancelled, Wait throws, which is treated the same as not finishing.
                try { completed = task.Wait(Settings.CheckTimeoutSeconds * 1000, scan.Token); }
                catch (OperationCanceledException) { completed = false; }

                if (!completed)
                {
                    // Read before checkScope.Cancel, because cancelling checkScope never sets the
                    // scan token. This is how a user cancel is told apart from a timeout.
                    bool userCancelled = scan.IsCancellationRequested;
                    checkScope.Cancel();
                    // Ending child processes lets a check that is blocked on one return.
                    Runner.KillAll();
                    // Three seconds of grace; a task still running after that is kept for Shutdown
                    // to wait on, and its findings and failure are not read.
                    if (!task.Wait(3000))
                    {
                        lock (abandoned) abandoned.Add(task);
                    }
                    run.State = userCancelled ? CheckRunState.Cancelled : CheckRunState.TimedOut;
                    result.Findings.Add(Incomplete(check, userCancelled
                        ? "This check was cancelled before it finished."
                        : "This check did not finish within " + Settings.CheckTimeoutSeconds + " seconds and was stopped."));
                }
                else if (failure != null)
                {
                    run.State = CheckRunState.Failed;
                    run.Error = failure.Message;
                    Log.Write("Check " + check.Id + " failed: " + failure);
                    result.Findings.Add(Incomplete(check, "This check failed: " + failure.Message));
                }
                else if (checkScope.IsCancellationRequested || scan.IsCancellationRequested)
                {
                    run.State = CheckRunState.Cancelled;
                    result.Findings.Add(Incomplete(check, "This check was cancelled before it finished."));
                }
                else
                {
                    run.State = CheckRunState.Completed;
                    result.Findings.AddRange(local);
                }
            }
            // The duration includes any timeout wait and the three-second grace.
            run.DurationMs = watch.ElapsedMilliseconds;
        }

        /// <summary>
        /// The Unknown status makes a check that did not finish count as "could not verify", so it
        /// can never produce a "no issues" headline.
        /// </summary>
        private static Finding Incomplete(ICheck check, string why)
        {
            return new Finding
            {
                CheckId = check.Id, CheckVersion = check.Version, Section = check.Section,
                Key = "incomplete", Title = check.Title + ": not checked", Status = FindingStatus.Unknown,
                Summary = why + " Nothing is known from it - this is not a healthy result.",
                WhatWasChecked = check.Detection,
                NextStep = "Run the check again.",
                MeasuredAtUtc = DateTime.UtcNow
            };
        }

        // ----- summary -----

        public static void Summarize(ScanResult r)
        {
            // Precedence runs cancelled, then any attention, then unknown or incomplete checks,
            // then no issues.
            int attention = r.Count(FindingStatus.Attention);
            int unknown = r.Count(FindingStatus.Unknown);
            int ok = r.Count(FindingStatus.Ok);
            bool complete = r.Checks.All(c => c.State == CheckRunState.Completed);

            if (r.Cancelled)
            {
                r.Overall = OverallStatus.Cancelled;
                r.Headline = "Check cancelled - the results below are incomplete";
            }
            else if (attention > 0)
            {
                r.Overall = OverallStatus.NeedsAttention;
                r.Headline = Fmt.Plural(attention, "item needs", "items need") + " attention"
                    + (unknown > 0 ? ", and " + Fmt.Plural(unknown, "item", "items") + " could not be verified" : "");
            }
            else if (unknown > 0 || !complete)
            {
                r.Overall = OverallStatus.Incomplete;
                r.Headline = "No issues found in the checks that completed, but " + Fmt.Plural(Math.Max(unknown, 1), "item", "items") + " could not be verified";
            }
            else
            {
                r.Overall = OverallStatus.NoIssues;
                r.Headline = "No issues found in these checks";
            }
            // Counts the checks whose state is Completed against all entries, including the NotRun
            // ones.
            r.SubHeadline = "Checked " + TimeUtil.DisplayWithZone(r.FinishedUtc)
                + "  |  " + ok + " OK, " + attention + " need attention, " + unknown + " could not be verified"
                + "  |  " + r.Checks.Count(c => c.State == CheckRunState.Completed) + " of " + r.Checks.Count + " checks completed";
        }

        /// <summary>
        /// The short summary saved beside the full JSON report of the same scan.
        /// </summary>
        private static HistoryEntry ToHistoryEntry(ScanResult r)
        {
            return new HistoryEntry
            {
                Id = r.ScanId, Kind = "scan", TimeUtc = r.FinishedUtc,
                Headline = r.Headline, Overall = r.Overall.ToString(),
                Ok = r.Count(FindingStatus.Ok), Attention = r.Count(FindingStatus.Attention), Unknown = r.Count(FindingStatus.Unknown),
                Cancelled = r.Cancelled, AppVersion = r.AppVersion + " (" + r.BuildId + ")",
                Memory = r.Memory
            };
        }

        // ----- actions -----

        /// <summary>
        /// Runs only what was approved, one at a time, in the order shown. Each step reports back; one failure does not
        /// hide whether an earlier one worked.
        /// </summary>
        public List<ActionResult> RunActions(IList<ProposedAction> approved, IProgress<string> progress, CancellationToken userToken)
        {
            // Returns null if the gate is busy. Results are saved only after the whole batch.
            if (!Gate.TryEnter("fixes")) return null;
            var results = new List<ActionResult>();
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(userToken, lifetime.Token))
                {
                    // The whole batch counts as one active worker for Shutdown.
                    DiagnosticsTracker.WorkerStarted();
                    try
                    {
                        foreach (var action in approved)
                        {
                            if (progress != null) progress.Report(action.Title + "...");
                            ActionResult r;
                            // After cancellation, each remaining action is still recorded as
                            // Cancelled, so there is one result per approved action.
                            if (cts.IsCancellationRequested)
                            {
                                r = new ActionResult { RepairId = action.RepairId, Title = action.Title, StartedUtc = DateTime.UtcNow }
                                    .Finish(ActionOutcome.Cancelled, "Not started: the batch was cancelled.");
                            }
                            else if (action.StopsProcesses && DateTime.UtcNow - action.CreatedUtc > ProposalLifetime)
                            {
                                r = new ActionResult { RepairId = action.RepairId, Title = action.Title, StartedUtc = DateTime.UtcNow, RescanNeeded = true }
                                    .Finish(ActionOutcome.Refused, "Nothing was stopped: this proposal is older than " + (int)ProposalLifetime.TotalMinutes
                                        + " minutes, so what you reviewed may no longer describe what is running. Run the check again.");
                            }
                            else
                            {
                                // An exception becomes a Failed result for that action only, and
                                // the loop goes on to the next action.
                                try { r = Execute(action, cts.Token); }
                                catch (Exception ex)
                                {
                                    Log.Write("Action " + action.RepairId + " failed: " + ex);
                                    r = new ActionResult { RepairId = action.RepairId, Title = action.Title, StartedUtc = DateTime.UtcNow }
                                        .Finish(ActionOutcome.Failed, "It stopped with an error: " + ex.Message + " Run the check again to see the current state.");
                                }
                            }
                            // Execute's results may come without a title, so the proposal's title
                            // fills it in.
                            if (string.IsNullOrEmpty(r.Title)) r.Title = action.Title;
                            results.Add(r);
                            if (progress != null) progress.Report(r.ToText());
                        }
                    }
                    finally { DiagnosticsTracker.WorkerEnded(); }
                }
                SaveActions(results);
            }
            finally { Gate.Exit(); }
            return results;
        }

        private ActionResult Execute(ProposedAction action, CancellationToken token)
        {
            // Dispatches on RepairId and casts Target to the type each handler expects. An unknown
            // id is refused rather than run.
            switch (action.RepairId)
            {
                case ProcessStopper.StopManagedId:
                {
                    var t = (ManagedStopTarget)action.Target;
                    var r = Stopper.StopManaged(t, token);
                    // A shutdown test is recorded only when the stop both succeeded and was
                    // orderly.
                    if (r.Outcome == ActionOutcome.Success && r.OrderlyStop)
                    {
                        // The project's worktree from the last scan supplies the reference label.
                        // Without a match, the record notes that no reference was recorded.
                        var wt = lastWorktrees.FirstOrDefault(w => PathUtil.Same(w.Path, t.ProjectPath));
                        var reference = wt != null ? References.Find(wt.ReferenceId) : null;
                        History.RecordShutdownTest(new ShutdownTestRecord
                        {
                            ProfileId = t.ProfileId, Project = t.ProjectPath,
                            TestedUtc = DateTime.UtcNow, AppVersion = BuildInfo.Version + " (" + BuildInfo.BuildId + ")",
                            Reference = reference != null ? reference.Label : "reference not recorded",
                            Method = "orderly stop through the launcher's own stop signal"
                        });
                    }
                    return r;
                }
                case ProcessStopper.StopLeftoverId:
                    return Stopper.StopLeftover((LeftoverStopTarget)action.Target, token);
                case WorktreeRepair.ApplyId:
                    return Repair.Apply((RepairPlan)action.Target, token);
                case WorktreeRepair.RollbackId:
                    return Repair.Rollback((string)action.Target, token);
                default:
                    return new ActionResult { RepairId = action.RepairId, Title = action.Title, StartedUtc = DateTime.UtcNow }
                        .Finish(ActionOutcome.Refused, "This action is not on the list of supported repairs.");
            }
        }

        private void SaveActions(List<ActionResult> results)
        {
            // An empty batch writes no history entry.
            if (results.Count == 0) return;
            try
            {
                var entry = new HistoryEntry
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 10), Kind = "actions", TimeUtc = DateTime.UtcNow,
                    Headline = results.Count(r => r.Outcome == ActionOutcome.Success) + " of " + results.Count + " action(s) succeeded",
                    AppVersion = BuildInfo.Version + " (" + BuildInfo.BuildId + ")"
                };
                var j = new Dictionary<string, object>
                {
                    { "kind", "actions" }, { "timeUtc", TimeUtil.Iso(entry.TimeUtc) },
                    { "appVersion", entry.AppVersion },
                    { "results", results.Select(r => (object)r.ToJson()).ToList() }
                };
                History.Save(entry, j);
            }
            catch (Exception ex) { Log.Write("Action results could not be saved: " + ex.Message); }
        }

        /// <summary>What is still using a worktree right now.</summary>
        private List<string> ActiveUse(WorktreeRef wt)
        {
            // A fresh process snapshot, so the answer reflects what is running now rather than at
            // scan time.
            var snap = Stopper.Reader.Take();
            // Passing all known worktrees lets a process in a nested worktree be attributed to the
            // deepest one. Without a prior scan, only the asked worktree is known.
            var refs = lastWorktrees.Count > 0 ? lastWorktrees : new List<WorktreeRef> { wt };
            var land = DevLandscape.Analyze(snap, null, refs, Stopper.Rules, null, null);
            return WorkingCopyUse.Reasons(snap, land, refs, wt);
        }

        // ----- memory observation -----

        public ObservationResult RunObservation(int seconds, IProgress<MemorySample> progress, CancellationToken userToken)
        {
            // Returns null if the gate is busy, and the observation uses the stopper's current
            // rules.
            if (!Gate.TryEnter("observation")) return null;
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(userToken, lifetime.Token))
                {
                    var obs = new MemoryObservation { Rules = Stopper.Rules };
                    var r = obs.Run(seconds, progress, cts.Token);
                    try
                    {
                        // The entry's memory is the last sample, or null if no samples were taken.
                        var e = new HistoryEntry
                        {
                            Id = Guid.NewGuid().ToString("N").Substring(0, 10), Kind = "observation", TimeUtc = r.EndedUtc,
                            Headline = r.Headline, Cancelled = r.Cancelled, AppVersion = BuildInfo.Version + " (" + BuildInfo.BuildId + ")",
                            Memory = r.Samples.LastOrDefault()
                        };
                        History.Save(e, r.ToJson());
                    }
                    catch (Exception ex) { Log.Write("The observation could not be saved: " + ex.Message); }
                    // Returned even when saving to history fails.
                    return r;
                }
            }
            finally { Gate.Exit(); }
        }

        // ----- shutdown -----

        /// <summary>
        /// Cancels whatever is running and waits briefly for it to finish.
        /// </summary>
        public bool Shutdown(int waitMs = 5000)
        {
            // A second call returns true at once, without waiting or checking.
            if (disposed) return true;
            disposed = true;
            // Exceptions from cancellation callbacks are ignored so that shutdown continues.
            try { lifetime.Cancel(); } catch (Exception) { }
            Runner.Dispose();

            var watch = Stopwatch.StartNew();
            // Polls every 25 ms until the gate is free and every tracked counter is zero, or until
            // waitMs has passed.
            while ((Gate.IsBusy || DiagnosticsTracker.ActiveWorkers > 0 || DiagnosticsTracker.ActiveChildProcesses > 0 || DiagnosticsTracker.ActiveTimers > 0)
                && watch.ElapsedMilliseconds < waitMs)
                Thread.Sleep(25);

            Task[] pending;
            lock (abandoned) pending = abandoned.ToArray();
            // Uses the remaining budget, with a minimum of 1 ms. For example, with waitMs 5000 and
            // 4200 ms elapsed, it waits up to 800 ms.
            if (pending.Length > 0) Task.WaitAll(pending, Math.Max(1, waitMs - (int)watch.ElapsedMilliseconds));

            // Recomputed after all waiting, so the result reflects the state at the end.
            bool clean = !Gate.IsBusy && DiagnosticsTracker.ActiveWorkers == 0
                         && DiagnosticsTracker.ActiveChildProcesses == 0 && DiagnosticsTracker.ActiveTimers == 0;
            Log.Write("Shutdown: " + (clean ? "clean" : "NOT clean") + " (" + DiagnosticsTracker.Describe() + ").");
            return clean;
        }

        /// <summary>
        /// Dispose shuts down with the default five-second wait.
        /// </summary>
        public void Dispose() { Shutdown(5000); }
    }
}

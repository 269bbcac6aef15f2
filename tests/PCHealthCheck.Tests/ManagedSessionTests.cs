using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Text;
using PCHealthCheck.Core;
using Xunit;

namespace PCHealthCheck.Tests
{
    /// <summary>A dev server started through a pack's launcher, classified from a snapshot built here.</summary>
    public class ManagedSessionTests
    {
        const long Second = 10000000;

        /// <summary>A pack whose rules and launcher profile describe stubs/'s dev launcher and a node worker.</summary>
        internal static CleanupReference LauncherPack()
        {
            var process = new Dictionary<string, object>
            {
                { "rules", new List<object> {
                    new Dictionary<string, object> { { "name", @"^dev-launcher\.exe$" }, { "role", "NpmRunDev" } },
                    new Dictionary<string, object> { { "name", @"^node\.exe$" }, { "commandLine", "server\\.js" }, { "role", "NextServer" } } } },
                { "launchers", new List<object> { new Dictionary<string, object> {
                    { "id", "demo-dev" }, { "label", "Demo dev server" }, { "kind", "DevServer" },
                    { "launcherRole", "NpmRunDev" }, { "workerRole", "NextServer" }, { "stopEvent", "Local\\DemoDevStop-{0}" } } } }
            };
            return CleanupReference.Build(Json.Parse(Json.Write(Pack.Manifest("demo", process), false)), path => Encoding.UTF8.GetBytes(Pack.Reviewed));
        }

        internal sealed class Reader : ProcessReader
        {
            public ProcessSnapshot Snapshot;
            public override ProcessSnapshot Take() { return Snapshot; }
        }

        internal sealed class NoPorts : PortReader
        {
            public override List<PortEntry> Listeners() { return new List<PortEntry>(); }
        }

        sealed class Jobs : JobInspector
        {
            public JobEvidence Evidence;
            public override JobEvidence Inspect(ProcIdentity launcher, ProcIdentity worker) { return Evidence; }
        }

        static ProcInfo Proc(int pid, int parent, string name, string cmd, long created)
        {
            return new ProcInfo { Pid = pid, ParentPid = parent, SessionId = 1, Name = name, CommandLine = cmd, CreateFileTime = created, Accessible = true, PrivateWorkingSet = 1 << 20 };
        }

        /// <summary>A terminal's shell, the launcher it started and the launcher's node worker.</summary>
        static ProcessSnapshot Session(bool ownerRunning)
        {
            var snap = new ProcessSnapshot { CurrentSessionId = 1 };
            long t = System.DateTime.UtcNow.AddMinutes(-10).ToFileTimeUtc();
            if (ownerRunning) snap.Add(Proc(100, 1, "bash.exe", "bash", t));
            snap.Add(Proc(200, 100, "dev-launcher.exe", "dev-launcher node server.js", t + Second));
            ProcInfo worker = Proc(300, 200, "node.exe", "node server.js", t + 2 * Second);
            snap.Add(worker);
            ProcessSnapshot.SetCwd(worker, "/projects/app");
            return snap;
        }

        static List<Finding> Check(ProcessSnapshot snap, JobEvidence evidence)
        {
            CleanupReference pack = LauncherPack();
            var rules = RoleRules.Default();
            rules.AddPack(pack);
            var ctx = new ScanContext
            {
                Reader = new Reader { Snapshot = snap }, PortReader = new NoPorts(), Inspector = new Jobs { Evidence = evidence },
                Rules = rules, References = new ReferenceStore { Packs = { pack } }
            };
            var findings = new List<Finding>();
            new DevProcessCheck().Run(ctx, findings);
            Assert.Single(ctx.Landscape.Groups);
            return findings;
        }

        [Fact]
        public void ARunningSessionWithAVerifiedJobIsActiveAndOffersTheManagedStop()
        {
            var job = new JobEvidence { Verified = true, KillOnClose = true, ProcessIds = { 300 }, Reason = "verified" };
            Finding f = Check(Session(true), job).Single();

            Assert.Equal("ActiveManagedVerified", f.Data["classification"]);
            Assert.Contains("is running under the cleanup launcher", f.Title);
            Assert.Contains(f.Evidence, e => e.StartsWith("2. Running process ownership verified: YES"));
            ProposedAction stop = f.Actions.Single();
            Assert.Equal(ProcessStopper.StopManagedId, stop.RepairId);
            var target = (ManagedStopTarget)stop.Target;
            Assert.Equal(new[] { 200, 300 }, new[] { target.Launcher.Pid, target.Worker.Pid });
        }

        [Fact]
        public void AnUnverifiedJobOrAGoneOwnerIsNeverOfferedForStopping()
        {
            var none = new JobEvidence { Reason = "The launcher holds no Job Object handle, so it does not own the worker's process tree." };
            Finding unverified = Check(Session(true), none).Single();
            Assert.Equal("ActiveManagedUnverified", unverified.Data["classification"]);
            Assert.Equal(FindingStatus.Unknown, unverified.Status);
            Assert.Contains(none.Reason, unverified.Summary);
            Assert.Empty(unverified.Actions);

            // Once the command that started the launcher has ended, even a verified job is not acted on.
            var job = new JobEvidence { Verified = true, KillOnClose = true, ProcessIds = { 300 } };
            Finding orphan = Check(Session(false), job).Single();
            Assert.Equal("Uncertain", orphan.Data["classification"]);
            Assert.Empty(orphan.Actions);

            // A job holding a program that is not development work gets no stop either.
            var mixed = new JobEvidence { Verified = true, KillOnClose = true, ProcessIds = { 300, 100 } };
            Finding foreign = Check(Session(true), mixed).Single();
            Assert.Empty(foreign.Actions);
            Assert.Contains(foreign.Evidence, e => e.Contains("bash.exe PID 100 (not a development program)"));
        }
    }

    /// <summary>Stopping a managed session: its job is verified again and ended only when it holds development work alone.</summary>
    public class ManagedStopTests
    {
        sealed class OwnedJob : JobInspector
        {
            public SafeKernelHandle Job;
            public int Worker;
            public override SafeKernelHandle OpenOwnedJob(ProcIdentity launcher, ProcIdentity worker, out JobEvidence evidence)
            {
                evidence = new JobEvidence { Verified = true, KillOnClose = true, ProcessIds = { Worker }, Reason = "the test's job" };
                return new SafeKernelHandle(Job.DangerousGetHandle(), false);
            }
        }

        sealed class CountingOps : ProcessOps
        {
            public int JobsEnded;
            public override bool TerminateJob(SafeKernelHandle job, out string error) { JobsEnded++; return base.TerminateJob(job, out error); }
        }

        sealed class NoStopSignal : LaunchRecords
        {
            public List<string> Signalled = new List<string>();
            public override bool SignalEvent(string name, out string error) { Signalled.Add(name); error = "no stop signal here."; return false; }
        }

        /// <summary>A shell standing in for the launcher, its worker in a job made here, and the stop.</summary>
        static ActionResult Stop(string worker, CountingOps ops, NoStopSignal records, out ProcIdentity workerId)
        {
            Process launcher = Processes.Start("sh", "-c \"" + worker + "; true\"");
            ProcInfo w = Processes.Await(p => p.ParentPid == launcher.Id);
            workerId = w.Identity;
            using (SafeKernelHandle job = ops.CreateContainmentJob())
            {
                string error;
                using (SafeKernelHandle h = ops.OpenVerified(w.Identity, ProcessOps.ControlAccess | Native.PROCESS_SET_QUOTA, out error))
                    Assert.True(ops.AssignToJob(job, h), error);
                var rules = RoleRules.Default();
                rules.AddPack(ManagedSessionTests.LauncherPack());
                var stopper = new ProcessStopper
                {
                    Inspector = new OwnedJob { Job = job, Worker = w.Pid }, Ops = ops, Records = records, Rules = rules,
                    ForcedWaitMs = 5000, LauncherExitWaitMs = 5000
                };
                ProcInfo l = new ProcessReader().Take().ByPid[launcher.Id];
                var target = new ManagedStopTarget
                {
                    ProfileId = "demo-dev", Label = "demo dev server", ProjectPath = Environment.CurrentDirectory,
                    Launcher = l.Identity, Worker = w.Identity, Members = { w.Identity }
                };
                return stopper.StopManaged(target, CancellationToken.None);
            }
        }

        [Fact]
        public void AJobHoldingOtherWorkIsLeftAlone()
        {
            var ops = new CountingOps();
            ProcIdentity worker = null;
            try
            {
                ActionResult r = Stop("sleep 60", ops, new NoStopSignal(), out worker);
                Assert.Equal(ActionOutcome.Refused, r.Outcome);
                Assert.Contains("is not a development process", r.Headline);
                Assert.Equal(0, ops.JobsEnded);
                Assert.True(Processes.Running(worker));
            }
            finally { if (worker != null) Processes.Kill(worker.Pid); }
        }

        [Fact]
        public void ACleanJobIsEndedAndTheResultSaysWhatWasVerified()
        {
            var ops = new CountingOps();
            var records = new NoStopSignal();
            ProcIdentity worker = null;
            try
            {
                ActionResult r = Stop("node -e 'setTimeout(function(){}, 60000)'", ops, records, out worker);
                Assert.Equal(ActionOutcome.Success, r.Outcome);
                Assert.Equal(1, ops.JobsEnded);
                Assert.Single(records.Signalled);
                Assert.False(r.OrderlyStop);
                Assert.Contains("All 1 pinned process(es) have exited.", r.Verification);
                Assert.Contains("The job reports 0 active processes.", r.Verification);
                Assert.Contains("The launcher finished on its own.", r.Verification);
                Assert.False(Processes.Running(worker));
            }
            finally { if (worker != null) Processes.Kill(worker.Pid); }
        }
    }
}

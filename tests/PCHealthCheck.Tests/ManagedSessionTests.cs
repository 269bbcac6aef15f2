using System.Collections.Generic;
using System.Linq;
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
                    { "launcherRole", "NpmRunDev" }, { "workerRole", "NextServer" } } } }
            };
            return CleanupReference.Build(Json.Parse(Json.Write(Pack.Manifest("demo", process), false)), path => Encoding.UTF8.GetBytes(Pack.Reviewed));
        }

        sealed class Reader : ProcessReader
        {
            public ProcessSnapshot Snapshot;
            public override ProcessSnapshot Take() { return Snapshot; }
        }

        sealed class NoPorts : PortReader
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
}

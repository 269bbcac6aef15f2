/*
 * Runs the checks and fixes against the live machine: the real process table and /proc, a loopback
 * listener, fresh Git repositories, and sh and node processes. Each engine fact builds an Engine
 * over a temp directory with one registered project and runs a scan. It picks offered actions by
 * repair id, feeds them back through RunActions and then reads the saved history. One fact lowers
 * a static leftover age and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PCHealthCheck.Core;
using Xunit;

namespace PCHealthCheck.Tests
{
    /// <summary>The checks and fixes on this machine's own processes, ports, memory and Git.</summary>
    public class SystemTests
    {
        [Fact]
        public void TheProcessListShowsThisProcessAsItIs()
        {
            ProcessSnapshot snap = new ProcessReader().Take();
            Process self = Process.GetCurrentProcess();
            ProcInfo me = snap.ByPid[self.Id];
            // Takes the fields after the command name's closing parenthesis, since the name may
            // hold spaces; index 1 is the parent PID.
            string[] stat = File.ReadAllText("/proc/self/stat").Split(')')[1].Trim().Split(' ');

            Assert.Equal(snap.OwnPid, me.Pid);
            // Names are the image file name with .exe appended, even on this platform.
            Assert.Equal(Path.GetFileName(me.ImagePath) + ".exe", me.Name);
            Assert.Contains("xunit.console", me.CommandLine);
            Assert.Equal(PathUtil.Normalize(Environment.CurrentDirectory), snap.Cwd(me));
            // A parent of PID 1 is reported as 0.
            Assert.Equal(int.Parse(stat[1]) == 1 ? 0 : int.Parse(stat[1]), me.ParentPid);
            // Creation time must agree with the runtime's start time to within one second.
            Assert.InRange((me.CreatedUtc - self.StartTime.ToUniversalTime()).TotalSeconds, -1, 1);
            Assert.Equal(snap.CurrentSessionId, me.SessionId);
            Assert.True(me.Accessible && me.WorkingSet > 0 && me.Threads > 0);
        }

        [Fact]
        public void ListeningPortsNameTheirProcess()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Single fails unless exactly one listener is reported on that port.
                PortEntry entry = new PortReader().Listeners().Single(p => p.Port == port);
                Assert.Equal(Process.GetCurrentProcess().Id, entry.Pid);
                Assert.Equal("127.0.0.1", entry.Address);
            }
            finally { listener.Stop(); }
        }

        static string GitRepository(string path)
        {
            Directory.CreateDirectory(path);
            // Waiting for git makes sure the repository exists before the caller uses it.
            using (Process git = Processes.Start("git", "init -q \"" + path + "\"")) git.WaitForExit();
            return path;
        }

        static Engine NewEngine(TempDir dir, string project, string pack)
        {
            var paths = new AppPaths(dir.Sub("data"), dir.Sub("reports"));
            var settings = new Settings();
            // One project named app at the given path; pack may be null, meaning no reference.
            settings.Projects.Add(new ProjectSetting { Name = "app", MainPath = project, ReferenceId = pack });
            return new Engine(paths, settings);
        }

        static ProposedAction Action(ScanResult scan, string repairId)
        {
            // Single throws unless the scan offers exactly one action with that repair id.
            return scan.AllActions().Single(a => a.RepairId == repairId);
        }

        [Fact]
        public void ACheckCompletesEveryPartAndTheRepairAndRollbackRunThroughTheFixes()
        {
            using (var dir = new TempDir())
            {
                string repo = Pack.WorkingCopy(GitRepository(dir.Sub("app")), Pack.Older, Pack.PackageJsonOutdated);
                using (Engine engine = NewEngine(dir, repo, "demo"))
                {
                    // The pack must be in the engine's reference directory before the scan, which
                    // judges the copy against it.
                    Pack.Install(engine.Paths.ReferencesDir);
                    ScanResult scan = engine.RunScan(null, CancellationToken.None);

                    Assert.All(scan.Checks, c => Assert.Equal(CheckRunState.Completed, c.State));
                    Assert.Contains(scan.Findings, f => f.CheckId == "memory.physical" && f.Evidence[0].StartsWith("Physical memory - total: "));
                    Assert.Contains(scan.Findings, f => f.Key == "app/outdated" && f.Status == FindingStatus.Attention);
                    Assert.NotNull(scan.Memory);
                    // Each scan is saved, so after one scan the history holds just that one.
                    Assert.Equal(scan.ScanId, engine.History.Entries().Single().Id);

                    List<ActionResult> applied = engine.RunActions(new[] { Action(scan, WorktreeRepair.ApplyId) }, null, CancellationToken.None);
                    Assert.Equal(ActionOutcome.Success, applied.Single().Outcome);

                    // A new scan is needed, because the rollback action is taken from a scan that
                    // sees the copy verified.
                    scan = engine.RunScan(null, CancellationToken.None);
                    Assert.Contains(scan.Findings, f => f.Key == "app/verified" && f.Status == FindingStatus.Ok);
                    List<ActionResult> rolledBack = engine.RunActions(new[] { Action(scan, WorktreeRepair.RollbackId) }, null, CancellationToken.None);
                    Assert.Equal(ActionOutcome.Success, rolledBack.Single().Outcome);
                    Assert.Equal(Pack.Older, File.ReadAllText(Path.Combine(repo, "scripts", "dev.mjs")));
                    // The apply and the rollback each saved one actions entry.
                    Assert.Equal(2, engine.History.Entries().Count(e => e.Kind == "actions"));
                }
            }
        }

        [Fact]
        public void ALeftoverDevServerIsFoundAndStoppedThroughTheFixes()
        {
            // The age is static and shared, so it is saved first. It is set to 0 so a just-started
            // server qualifies, then restored in finally.
            int saved = DevLandscape.MinimumLeftoverAgeSeconds;
            DevLandscape.MinimumLeftoverAgeSeconds = 0;
            int pid = 0;
            using (var dir = new TempDir())
            {
                try
                {
                    string repo = GitRepository(dir.Sub("site"));
                    string next = Path.Combine(repo, "node_modules", "next", "dist", "bin");
                    Directory.CreateDirectory(next);
                    // The fake next entry point keeps node alive with an interval.
                    File.WriteAllText(Path.Combine(next, "next"), "setInterval(() => {}, 1000);\n");
                    // The shell that starts the server ends at once, as a closed terminal would.
                    using (Process shell = Processes.Start("sh", "-c \"node node_modules/next/dist/bin/next dev >/dev/null 2>&1 & echo $!\"", repo))
                    {
                        // sh prints the background PID via $! and exits, leaving the server
                        // without its parent.
                        pid = int.Parse(shell.StandardOutput.ReadLine());
                        shell.WaitForExit();
                    }
                    // Waits for the server to appear and keeps its identity for the check after
                    // the stop.
                    ProcIdentity server = Processes.Await(p => p.Pid == pid).Identity;
                    using (Engine engine = NewEngine(dir, repo, null))
                    {
                        ScanResult scan = engine.RunScan(null, CancellationToken.None);
                        // The group's key starts with group/ and the server's PID.
                        Finding leftover = scan.Findings.Single(f => f.Key.StartsWith("group/" + pid + "/"));
                        Assert.Equal("LeftoverVerified", leftover.Data["classification"]);

                        ActionResult stopped = engine.RunActions(leftover.Actions, null, CancellationToken.None).Single();
                        Assert.Equal(ActionOutcome.Success, stopped.Outcome);
                        Assert.False(Processes.Running(server));
                    }
                }
                finally
                {
                    DevLandscape.MinimumLeftoverAgeSeconds = saved;
                    // Kills the server even when an assertion failed.
                    Processes.Kill(pid);
                }
            }
        }

        [Fact]
        public void AMemoryObservationReadsEveryTwoSecondsAndIsSaved()
        {
            using (var dir = new TempDir())
            using (Engine engine = NewEngine(dir, dir.Sub("none"), null))
            {
                var seen = new List<MemorySample>();
                // Three seconds with readings two seconds apart yields two samples.
                ObservationResult r = engine.RunObservation(3, new SyncProgress(seen), CancellationToken.None);

                Assert.Equal(2, r.Samples.Count);
                // Progress<T> would post to a context or the thread pool, so SyncProgress is used
                // to record each sample at once and in order.
                Assert.Equal(r.Samples, seen);
                Assert.True(r.Samples.All(s => s.TotalPhysical > 0 && s.AvailablePhysical > 0 && s.UptimeSeconds > 0));
                Assert.True(r.Samples[0].SameBoot(r.Samples[1]));
                HistoryEntry saved = engine.History.Entries().Single();
                Assert.Equal("observation", saved.Kind);
                // The stored summary holds one item per result line.
                Assert.Equal(r.Lines.Count, Json.List(Json.Parse(engine.History.ReadContent(saved)), "summary").Count);
            }
        }

        sealed class SyncProgress : IProgress<MemorySample>
        {
            readonly List<MemorySample> seen;
            public SyncProgress(List<MemorySample> seen) { this.seen = seen; }
            public void Report(MemorySample value) { seen.Add(value); }
        }
    }
}

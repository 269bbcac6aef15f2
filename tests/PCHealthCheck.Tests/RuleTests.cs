/*
 * Pins down the shared rules the checks build on: each fact feeds hand-made inputs to one helper
 * and asserts its exact output. Pool samples and processes are offset from one fixed UTC boot
 * moment, so ages and uptimes come out as exact minute counts. Process snapshots are built in
 * memory. The dev-group finding comes from running the real process check over a stub reader with
 * no ports and one registered main working copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PCHealthCheck.Core;
using Xunit;

namespace PCHealthCheck.Tests
{
    /// <summary>The shared rules the checks rest on: pool verdicts, JSON, times, paths and leftover trees.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Kept long so that multiples such as 16 * Gib or 3 * Gib don't overflow int arithmetic.
        /// </summary>
        const long Gib = 1024L * 1024 * 1024;
        /// <summary>
        /// Every sample time and process creation time is offset from this moment, so ages are
        /// exact.
        /// </summary>
        static readonly DateTime Boot = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A sample taken the given minutes after boot on a 16 GiB machine. Paged pool is fixed at
        /// 1 GiB, so only nonpaged varies, and uptime is the same minutes in seconds.
        /// </summary>
        static MemorySample Pools(int minutes, long nonpaged, DateTime? boot = null)
        {
            DateTime b = boot ?? Boot;
            return new MemorySample { TakenUtc = b.AddMinutes(minutes), BootUtc = b, TotalPhysical = 16 * Gib, KernelNonpaged = nonpaged, KernelPaged = Gib, UptimeSeconds = minutes * 60 };
        }

        [Fact]
        public void KernelPoolVerdictNeedsATrendOrAHighReading()
        {
            // Baseline history of two flat half-GiB readings at 0 and 20 minutes after the same
            // boot.
            var earlier = new List<MemorySample> { Pools(0, Gib / 2), Pools(20, Gib / 2) };
            // With the same flat history, a sample at 25 minutes spans too little time for a
            // verdict, while one at 40 minutes gives Ok.
            Assert.Equal(FindingStatus.Unknown, KernelPoolAnalysis.Analyze(Pools(25, Gib / 2), earlier).Status);
            Assert.Equal(FindingStatus.Ok, KernelPoolAnalysis.Analyze(Pools(40, Gib / 2), earlier).Status);
            // Nonpaged pool doubling from 0.5 GiB to 1 GiB over the 40 minutes counts as a trend.
            PoolVerdict growing = KernelPoolAnalysis.Analyze(Pools(40, Gib), earlier);
            Assert.Equal(FindingStatus.Attention, growing.Status);
            Assert.Contains("Nonpaged pool grew", growing.Summary);
            // With no history at all, one 3 GiB reading out of 16 GiB is high enough on its own.
            Assert.Equal(FindingStatus.Attention, KernelPoolAnalysis.Analyze(Pools(1, 3 * Gib), new List<MemorySample>()).Status);
            // Readings from before a restart never make a trend.
            var otherBoot = new List<MemorySample> { Pools(0, Gib / 2, Boot.AddDays(-1)), Pools(20, Gib / 2, Boot.AddDays(-1)) };
            // Both earlier readings drop out and 0.5 GiB is not high, so nothing supports a
            // verdict.
            Assert.Equal(FindingStatus.Unknown, KernelPoolAnalysis.Analyze(Pools(40, Gib / 2), otherBoot).Status);
        }

        [Fact]
        public void JsonReadsWhatItWritesAndRefusesBrokenText()
        {
            // Covers every value kind: integer, fraction, boolean, null, an escaped string and a
            // nested object holding a negative number.
            object doc = Json.Parse("{\"a\": [1, 2.5, true, null, \"x\\\"y\\u00e9\"], \"b\": {\"c\": -3}}");
            // Whole numbers come back boxed as long and fractions as double, so the expected
            // values must have those exact types.
            Assert.Equal(1L, Json.List(doc, "a")[0]);
            Assert.Equal(2.5, Json.List(doc, "a")[1]);
            Assert.Equal("x\"y\u00e9", Json.List(doc, "a")[4]);
            Assert.Equal(-3L, Json.Long(Json.Get(doc, "b"), "c"));
            // An absent key yields the caller's fallback instead of throwing.
            Assert.Equal("fallback", Json.Str(doc, "missing", "fallback"));
            // The indented output must parse back to an equal tree. DeepEquals compares content,
            // so an emptied array is enough to make it differ.
            Assert.True(Json.DeepEquals(doc, Json.Parse(Json.Write(doc, true))));
            Assert.False(Json.DeepEquals(doc, Json.Parse("{\"a\": [], \"b\": {\"c\": -3}}")));
            // Only the quote, the backslash and control characters are escaped.
            Assert.Equal("\"a/b \u00e9 \\\"q\\\" \\\\ \\n\"", Json.Write("a/b \u00e9 \"q\" \\ \n", false));
            // Cases: an unclosed object, text after a value, an unquoted key, an unterminated
            // string and empty input.
            foreach (string bad in new[] { "{\"a\": 1", "[1, 2] x", "{a: 1}", "\"open", "" })
            {
                object ignored;
                // Parse signals bad text with FormatException, while TryParse reports the same
                // failure as false.
                Assert.Throws<FormatException>(() => Json.Parse(bad));
                Assert.False(Json.TryParse(bad, out ignored));
            }
        }

        [Fact]
        public void TimesAreShownInBrusselsAcrossTheSummerTimeChange()
        {
            // Summer time begins on 29 March 2026 at 01:00 UTC.
            Assert.Equal("2026-03-29 01:30:00", TimeUtil.Display(new DateTime(2026, 3, 29, 0, 30, 0, DateTimeKind.Utc)));
            // One UTC hour later, the shown time moves two hours, because the offset changes from
            // +01:00 to +02:00.
            Assert.Equal("2026-03-29 03:30:00", TimeUtil.Display(new DateTime(2026, 3, 29, 1, 30, 0, DateTimeKind.Utc)));
            // The appended zone is the offset in force at that moment: +02:00 in summer, +01:00 in
            // winter.
            Assert.EndsWith("(UTC+02:00)", TimeUtil.DisplayWithZone(new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc)));
            Assert.EndsWith("(UTC+01:00)", TimeUtil.DisplayWithZone(new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc)));
            // A moment one second before the autumn change, with milliseconds, must round-trip
            // through Iso and ParseIso to the same instant.
            DateTime t = new DateTime(2026, 10, 25, 0, 59, 59, 123, DateTimeKind.Utc);
            Assert.Equal(t, TimeUtil.ParseIso(TimeUtil.Iso(t), DateTime.MinValue));
            // 26.5 hours is shown as one day and two hours; the leftover half hour does not
            // appear.
            Assert.Equal("1 day 2 hours", TimeUtil.Span(TimeSpan.FromHours(26.5)));
        }

        [Fact]
        public void PathContainmentStopsAtASeparator()
        {
            // These paths are only built as text; nothing creates the directories.
            string root = Path.Combine(Path.GetTempPath(), "pchc-paths");
            string app = Path.Combine(root, "app");
            Assert.True(PathUtil.IsInside(Path.Combine(app, "src"), app));
            Assert.True(PathUtil.IsInside(app + Path.DirectorySeparatorChar, app));
            // app2 begins with the same characters as app yet lies outside it, because containment
            // must end at a separator.
            Assert.False(PathUtil.IsInside(Path.Combine(root, "app2"), app));
            Assert.False(PathUtil.IsInside(root, app));
            // Same ignores letter case and a trailing separator.
            Assert.True(PathUtil.Same(app.ToUpperInvariant(), app + Path.DirectorySeparatorChar));
            Assert.Null(PathUtil.Normalize("  "));
        }

        [Fact]
        public void SecretsAreRemovedFromCommandLines()
        {
            // Mixes a flag with an equals value, a flag whose value is the next word, an
            // environment-style assignment, credentials inside a URL and a bearer header. The
            // 400-character limit is wide enough that nothing is cut.
            string shown = Redactor.CommandLine("node server.js --api-key=abc123 --token xyz DB_PASSWORD=hunter2 https://me:pw@example.org/repo -H \"Authorization: Bearer eyJhbGci\" --port 3000", 400);
            foreach (string secret in new[] { "abc123", "xyz", "hunter2", "me:pw", "eyJhbGci" }) Assert.DoesNotContain(secret, shown);
            Assert.Contains("--port 3000", shown);
            // The output is capped at exactly the given length: 50 characters become 20.
            Assert.Equal(20, Redactor.CommandLine(new string('a', 50), 20).Length);
        }

        /// <summary>
        /// Creation time is the boot moment plus the PID in file-time ticks, giving each process a
        /// distinct known age. The working set is twice the private part.
        /// </summary>
        static ProcInfo Proc(int pid, int parent, string name, string cmd, long privateBytes)
        {
            return new ProcInfo { Pid = pid, ParentPid = parent, SessionId = 1, Name = name, CommandLine = cmd, Accessible = true,
                                  CreateFileTime = Boot.ToFileTimeUtc() + pid, PrivateWorkingSet = privateBytes, WorkingSet = 2 * privateBytes };
        }

        [Fact]
        public void MemoryUsersAreCountedOnceInTheirFamily()
        {
            // Session 1 matches every process built by Proc.
            var snap = new ProcessSnapshot { CurrentSessionId = 1 };
            // Fixture: a dev server with a worker child, a desktop app with a script child, a
            // browser with a renderer, and a lone service. Each child should join its parent's
            // family.
            snap.Add(Proc(10, 0, "node.exe", "node /app/node_modules/next/dist/bin/next dev", 300));
            snap.Add(Proc(11, 10, "node.exe", "node /app/node_modules/next/dist/server/lib/start-server.js", 200));
            snap.Add(Proc(20, 0, "claude.exe", "claude", 100));
            snap.Add(Proc(21, 20, "python.exe", "python tool.py", 50));
            snap.Add(Proc(30, 0, "chrome.exe", "chrome", 150));
            snap.Add(Proc(31, 30, "chrome.exe", "chrome --type=renderer", 150));
            snap.Add(Proc(40, 0, "svchost.exe", "svchost", 10));
            Landscape land = DevLandscape.Analyze(snap, null, null, RoleRules.Default(), null, null);

            List<ConsumerGroup> groups = MemoryConsumers.Group(land);

            // Groups come in descending private memory: 300+200, 150+150, 100+50, then 10. No
            // project is registered, which gives the dev server its label.
            Assert.Equal(new[] { "Development server in project not established", "Browsers", "Claude app", "svchost.exe" }, groups.Select(g => g.Label).ToArray());
            Assert.Equal(new[] { 2, 2, 2, 1 }, groups.Select(g => g.Count).ToArray());
            Assert.Equal(new long[] { 500, 300, 150, 10 }, groups.Select(g => g.PrivateWorkingSet).ToArray());
            // Proc doubles the working set, so the dev family's 500 private bytes become 1000.
            Assert.Equal(1000, groups[0].WorkingSet);
        }
    

        /// <summary>The finding for a snapshot's one dev group, its tree in a registered working copy.</summary>
        static Finding DevGroup(ProcessSnapshot snap)
        {
            // The server's directory must fall inside the one registered main copy at
            // /projects/app.
            var ctx = new ScanContext
            {
                Reader = new ManagedSessionTests.Reader { Snapshot = snap }, PortReader = new ManagedSessionTests.NoPorts(),
                Worktrees = { new WorktreeRef { ProjectName = "app", Path = "/projects/app", MainPath = "/projects/app", IsMain = true } }
            };
            var findings = new List<Finding>();
            // Run appends to the list; Single fails unless the snapshot yields exactly one
            // finding.
            new DevProcessCheck().Run(ctx, findings);
            return findings.Single();
        }

        [Fact]
        public void ATreeWithAVisibleWindowIsNeverTakenForALeftover()
        {
            // A `next dev` server whose starting shell (PID 100) has ended, started long enough ago.
            var snap = new ProcessSnapshot { CurrentSessionId = 1, TakenUtc = Boot.AddMinutes(10) };
            // Parent 100 is not in the snapshot, so the server's starter is gone. Taken ten
            // minutes after boot, the server is about ten minutes old.
            ProcInfo server = Proc(300, 100, "node.exe", "node node_modules/next/dist/bin/next dev", 1 << 20);
            snap.Add(server);
            ProcessSnapshot.SetCwd(server, "/projects/app");
            Finding leftover = DevGroup(snap);
            Assert.Equal("LeftoverVerified", leftover.Data["classification"]);
            // A verified leftover offers exactly one action, the stop.
            Assert.Equal(ProcessStopper.StopLeftoverId, leftover.Actions.Single().RepairId);

            // The visible window is the only change to the same snapshot, so the window alone
            // makes it Uncertain and removes every action.
            snap.VisibleWindowPids.Add(300);
            Finding windowed = DevGroup(snap);
            Assert.Equal("Uncertain", windowed.Data["classification"]);
            Assert.Contains("node.exe PID 300 has a visible window on the desktop, so it may be in use", windowed.Summary);
            Assert.Empty(windowed.Actions);
        }
    }
}

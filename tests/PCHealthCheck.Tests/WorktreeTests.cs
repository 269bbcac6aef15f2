/*
 * Walks one working copy through the demo pack's life cycle: inspection into states, a repair
 * plan, applying it with a backup, and rollback. Pack.WorkingCopy builds each copy in a temp
 * directory and Ref wraps it as a main copy. Inspect feeds Plan, the plan feeds
 * WorktreeRepair.Apply, and the returned backup id feeds Rollback. Apply is refused when the copy
 * has moved on, a merge file is present or ActiveUse reports use.
 */
using System.IO;
using System.Linq;
using System.Threading;
using PCHealthCheck.Core;
using Xunit;

namespace PCHealthCheck.Tests
{
    /// <summary>Inspection, planning, repair and rollback of one working copy against a pack.</summary>
    public class WorktreeTests
    {
        /// <summary>
        /// Installs the packs, insists that none failed to load and returns the demo reference.
        /// </summary>
        static CleanupReference LoadPack(TempDir dir)
        {
            Pack.Install(dir.Sub("references"));
            ReferenceStore store = ReferenceStore.Load(dir.Sub("references"));
            Assert.Empty(store.Problems);
            return store.Find("demo");
        }

        /// <summary>
        /// A main copy whose path and main path coincide.
        /// </summary>
        static WorktreeRef Ref(string path) { return new WorktreeRef { ProjectName = "app", MainPath = path, Path = path, IsMain = true }; }

        [Fact]
        public void InspectionTellsVerifiedOutdatedAndCustomizedCopiesApart()
        {
            using (var dir = new TempDir())
            {
                CleanupReference pack = LoadPack(dir);
                WorktreeReport verified = WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("v"), Pack.Reviewed.Replace("\n", "\r\n"), Pack.PackageJsonVerified)), pack);
                WorktreeReport outdated = WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("o"), Pack.Older, Pack.PackageJsonOutdated)), pack);
                // Launcher content the pack does not know needs review.
                WorktreeReport custom = WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("c"), "// my own launcher\n", Pack.PackageJsonVerified)), pack);
                // The launcher is the known older one, but the stop flag in package.json changed,
                // so this is not a plain outdated copy.
                WorktreeReport changedCommand = WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("d"), Pack.Older, Pack.PackageJsonVerified.Replace("--stop", "--halt"))), pack);
                // A directory that does not exist cannot be inspected.
                WorktreeReport noPackage = WorktreeInspector.Inspect(Ref(dir.Sub("missing")), pack);

                // Line endings are ignored in the comparison.
                Assert.Equal(WtState.Verified, verified.State);
                Assert.Equal(WtState.Outdated, outdated.State);
                // Files[0] is the launcher, recognized as a known older version.
                Assert.Equal(FileState.KnownOutdated, outdated.Files[0].State);
                Assert.Equal(WtState.NeedsReview, custom.State);
                Assert.Equal(WtState.NeedsReview, changedCommand.State);
                Assert.Equal(WtState.Uninspectable, noPackage.State);
                Assert.Contains(custom.DetailLines(), l => l.Contains("scripts/dev.mjs: changed"));
                // Copies with the same details share one heading.
                var grouped = WorktreeReport.Grouped(new[] { outdated, WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("o2"), Pack.Older, Pack.PackageJsonOutdated)), pack) });
                // Exactly one line names both outdated copies, each path followed by a closing
                // parenthesis.
                Assert.Single(grouped, l => l.Contains(dir.Sub("o") + ")") && l.Contains(dir.Sub("o2") + ")"));
            }
        }

        [Fact]
        public void PlanReplacesTheOlderFileAndInsertsTheMissingCommand()
        {
            using (var dir = new TempDir())
            {
                CleanupReference pack = LoadPack(dir);
                RepairPlan plan = WorktreeInspector.Plan(WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("o"), Pack.Older, Pack.PackageJsonOutdated)), pack));

                // On failure, the blockers become the assertion message.
                Assert.True(plan.Feasible, string.Join(" ", plan.Blockers));
                Assert.Equal(new[] { "scripts/dev.mjs", "package.json" }, plan.Changes.Select(c => c.RelPath).ToArray());
                // NewContent is bytes; decoded as UTF-8 it must equal the verified package.json
                // exactly.
                string json = System.Text.Encoding.UTF8.GetString(plan.Changes[1].NewContent);
                Assert.Equal(Pack.PackageJsonVerified, json);

                // A command that is present with another value is never overwritten.
                RepairPlan blocked = WorktreeInspector.Plan(WorktreeInspector.Inspect(Ref(Pack.WorkingCopy(dir.Sub("c"), Pack.Older,
                    Pack.PackageJsonOutdated.Replace("node scripts/dev.mjs", "vite"))), pack));
                Assert.False(blocked.Feasible);
            }
        }

        [Fact]
        public void RepairIsVerifiedAndRollbackRefusesAFileEditedSince()
        {
            using (var dir = new TempDir())
            {
                CleanupReference pack = LoadPack(dir);
                WorktreeRef wt = Ref(Pack.WorkingCopy(dir.Sub("o"), Pack.Older, Pack.PackageJsonOutdated));
                var repair = new WorktreeRepair(dir.Sub("backups"));
                RepairPlan plan = WorktreeInspector.Plan(WorktreeInspector.Inspect(wt, pack));

                ActionResult applied = repair.Apply(plan, CancellationToken.None);
                Assert.Equal(ActionOutcome.Success, applied.Outcome);
                // Inspecting again confirms the repair.
                Assert.Equal(WtState.Verified, WorktreeInspector.Inspect(wt, pack).State);
                // Applying the same reviewed plan again is refused: the copy moved on.
                Assert.Equal(ActionOutcome.Refused, repair.Apply(plan, CancellationToken.None).Outcome);

                string launcher = Path.Combine(wt.Path, "scripts", "dev.mjs");
                File.AppendAllText(launcher, "// edited after the repair\n");
                // Rollback refuses because the launcher no longer matches what the repair wrote.
                ActionResult refused = repair.Rollback(applied.BackupId, CancellationToken.None);
                Assert.Equal(ActionOutcome.Refused, refused.Outcome);
                Assert.Contains("edited since the repair", refused.Headline);

                // Putting back the content the repair wrote lets rollback proceed, and both files
                // return to their originals.
                File.WriteAllText(launcher, Pack.Reviewed);
                Assert.Equal(ActionOutcome.Success, repair.Rollback(applied.BackupId, CancellationToken.None).Outcome);
                Assert.Equal(Pack.Older, File.ReadAllText(launcher));
                Assert.Equal(Pack.PackageJsonOutdated, File.ReadAllText(Path.Combine(wt.Path, "package.json")));
                // The backup stays listed and is marked as rolled back.
                Assert.NotNull(repair.ListBackups().Single().RolledBackUtc);
            }
        }

        [Fact]
        public void RepairIsRefusedWhileTheCopyIsInUse()
        {
            using (var dir = new TempDir())
            {
                CleanupReference pack = LoadPack(dir);
                WorktreeRef wt = Ref(Pack.WorkingCopy(dir.Sub("o"), Pack.Older, Pack.PackageJsonOutdated));
                // ActiveUse always reports a dev server, and the MERGE_HEAD file marks a merge in
                // progress.
                var repair = new WorktreeRepair(dir.Sub("backups")) { ActiveUse = w => new System.Collections.Generic.List<string> { "a dev server is running there" } };
                File.WriteAllText(Path.Combine(wt.Path, ".git", "MERGE_HEAD"), "x");

                ActionResult r = repair.Apply(WorktreeInspector.Plan(WorktreeInspector.Inspect(wt, pack)), CancellationToken.None);

                Assert.Equal(ActionOutcome.Refused, r.Outcome);
                // The headline names the merge file.
                Assert.Contains("MERGE_HEAD", r.Headline);
                // The refused repair leaves the launcher untouched and creates no backup.
                Assert.Equal(Pack.Older, File.ReadAllText(Path.Combine(wt.Path, "scripts", "dev.mjs")));
                Assert.Empty(repair.ListBackups());
            }
        }
    }
}

/*
 * Applies an approved RepairPlan's file writes to a working copy and reverses them from a backup.
 * Before writing, Apply rechecks the plan signature, every file's hash and path, and active use;
 * only then does it snapshot the Git index hash, make the backup and write. A write error or
 * failed verification triggers an automatic Restore. Rollback loads a manifest through ListBackups
 * and validates its paths. It refuses unless every touched file still holds the repair's bytes and
 * its saved original is intact, then restores and verifies. Each backup folder's manifest.json is
 * the shared state, rewritten by SaveBackup whenever the record changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PCHealthCheck.Core {

    /// <summary>Applies the reviewed cleanup-launcher repair and rolls it back.</summary>
    public sealed class WorktreeRepair {
        /// <summary>
        /// Ids stamped on the ActionResult and ProposedAction of apply and of rollback
        /// respectively.
        /// </summary>
        public const string ApplyId = "worktree.apply-cleanup";
        public const string RollbackId = "worktree.rollback-cleanup";

        /// <summary>
        /// Parent directory of all backups. Each backup is a subfolder named by its id, and
        /// ListBackups reads only these direct subfolders.
        /// </summary>
        private readonly string backupsDir;
        /// <summary>Read-only check for active development/test/Git use.</summary>
        public Func<WorktreeRef, List<string>> ActiveUse = wt => new List<string>();

        /// <summary>
        /// The directory need not exist yet: ListBackups then returns an empty list, and
        /// CreateBackup's Directory.CreateDirectory call creates it together with the backup
        /// folder.
        /// </summary>
        public WorktreeRepair(string backupsDir) {
            this.backupsDir = backupsDir;
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------
        public ActionResult Apply(RepairPlan approved, CancellationToken token) {
            var result = new ActionResult { RepairId = ApplyId, Title = "Repair cleanup launchers in " + approved.Wt.ShortName, StartedUtc = DateTime.UtcNow };
            // The token is checked only here. Past this point Apply runs to completion or to its
            // own restore, whatever the token later says.
            if (token.IsCancellationRequested) return result.Finish(ActionOutcome.Cancelled, "Cancelled before anything was written.");

            string root = approved.Wt.Path;
            // The working copy is inspected again rather than trusting the approved plan. The new
            // plan's Signature must equal the approved one, so any change to files or reference
            // after the proposal was shown stops the repair.
            WorktreeReport now = WorktreeInspector.Inspect(approved.Wt, approved.Reference);
            RepairPlan fresh = WorktreeInspector.Plan(now);
            if (!fresh.Feasible || fresh.Signature != approved.Signature) {
                result.RescanNeeded = true;
                // The reason is picked in priority order: already verified first, then the fresh
                // plan's blockers, then a generic changed-files message.
                string why = now.State == WtState.Verified ? "it is already verified"
                           : fresh.Blockers.Count > 0 ? string.Join(" ", fresh.Blockers)
                           : "one or more files changed since the proposal was shown";
                return result.Finish(ActionOutcome.Refused, "Nothing was written: the working copy is no longer in the reviewed state (" + why + "). Run the check again.");
            }

            // Re-read every file and compare with what was reviewed, byte for byte.
            foreach (FileChange c in approved.Changes) {
                // Relative paths are stored with forward slashes and converted to backslashes
                // before being joined to the root.
                string full = Path.Combine(root, c.RelPath.Replace('/', '\\'));
                // A missing file hashes as null, so the comparison passes only when the reviewed
                // hash is also null.
                string nowSha = File.Exists(full) ? Hashing.Sha256Hex(File.ReadAllBytes(full)) : null;
                // A single mismatch refuses the whole repair before the backup exists or anything
                // is written.
                if (nowSha != c.ExpectedRawSha) {
                    result.RescanNeeded = true;
                    return result.Finish(ActionOutcome.Refused, "Nothing was written: " + c.RelPath + " changed since the proposal was shown. Run the check again.");
                }
                // Path rules are checked in the same loop, so an unacceptable path also refuses
                // before any write.
                string unsafeWhy = WorktreeInspector.UnsafePathReason(root, c.RelPath.Replace('/', '\\'));
                if (unsafeWhy != null) return result.Finish(ActionOutcome.Refused, "Nothing was written: " + unsafeWhy);
            }
            result.Step("Re-read " + approved.Changes.Count + " file(s): all still exactly as reviewed.");

            // Active use (advisory, read-only).
            var active = ActiveUse(approved.Wt);
            // Git operations in progress are appended to the list ActiveUse returned, so the
            // delegate must return a list that can be modified. The default returns a new empty
            // list on each call.
            active.AddRange(WorktreeInspector.GitOperationInProgress(root));
            if (active.Count > 0) {
                // Only the first five reasons are quoted in the message.
                return result.Finish(ActionOutcome.Refused, "Nothing was written: this working copy is in use (" + string.Join("; ", active.Take(5)) + "). Try again when it is idle.");
            }
            result.Step("No development, test or Git activity is using this working copy.");

            // Snapshot Git stage/index bytes; we must leave them untouched.
            string indexPath = WorktreeInspector.GitIndexPath(root);
            // Null when there is no index path or no index file. The hash is taken again after
            // writing, and any difference fails the repair, including null against a value.
            string indexShaBefore = indexPath != null && File.Exists(indexPath) ? Hashing.Sha256Hex(File.ReadAllBytes(indexPath)) : null;

            // Backup first.
            BackupRecord backup;
            // If CreateBackup throws, Apply returns Failed before any working-copy file is
            // written, so no restore is needed.
            try { backup = CreateBackup(approved); }
            catch (Exception e) { return result.Finish(ActionOutcome.Failed, "Nothing was written: the backup could not be created (" + e.Message + ")."); }
            result.BackupId = backup.BackupId;
            // Only modified files have a saved original; created files are entries too, but they
            // are not counted here.
            result.Step("Backup " + backup.BackupId + " created (" + backup.Entries.Count(e => !e.Created) + " original file(s) saved).");

            // Write each change, recording any directories created.
            var written = new List<FileChange>();
            try {
                foreach (FileChange c in approved.Changes) {
                    string full = Path.Combine(root, c.RelPath.Replace('/', '\\'));
                    string dir = Path.GetDirectoryName(full);
                    // Directories made for new files are recorded and the manifest is saved at
                    // once. This way a later failure or rollback knows which directories to try to
                    // remove.
                    if (!Directory.Exists(dir)) {
                        foreach (string made in CreateDirectories(root, dir)) backup.CreatedDirectories.Add(made);
                        SaveBackup(backup);
                    }
                    // WriteChecked throws if the file changed since the pre-check, and that
                    // exception reaches the catch below like any I/O error.
                    WriteChecked(full, c);
                    written.Add(c);
                    result.Step((c.Create ? "Created " : "Updated ") + c.RelPath + ".");
                }
            } catch (Exception e) {
                // Restore reverts only files that hold the new bytes. Files the loop had not
                // reached still hash to their original and are passed over as already original.
                string restored = Restore(backup, automatic: true);
                // When every file is back to its original, the backup is marked rolled back, so a
                // later Rollback of it is refused.
                MarkIfFullyRestored(backup);
                return result.Finish(ActionOutcome.Failed, "Writing failed (" + e.Message + "). " + restored);
            }

            // Verify every file holds exactly its intended bytes.
            var breaks = new List<string>();
            foreach (FileChange c in approved.Changes) {
                string full = Path.Combine(root, c.RelPath.Replace('/', '\\'));
                // Each file is re-hashed against NewRawSha; a missing file also counts as a break.
                if (!File.Exists(full) || Hashing.Sha256Hex(File.ReadAllBytes(full)) != c.NewRawSha)
                    breaks.Add(c.RelPath + " does not contain the intended bytes");
            }
            // A fresh inspection against the same reference must now read Verified.
            WorktreeReport after = WorktreeInspector.Inspect(approved.Wt, approved.Reference);
            if (after.State != WtState.Verified) breaks.Add("the working copy still reads as \"" + after.StateLabel + "\"");
            string indexShaAfter = indexPath != null && File.Exists(indexPath) ? Hashing.Sha256Hex(File.ReadAllBytes(indexPath)) : null;
            if (indexShaBefore != indexShaAfter) breaks.Add("the Git index changed during the repair (something else is working here)");

            // Any break undoes the write with the same automatic restore used for write errors.
            if (breaks.Count > 0) {
                string restored = Restore(backup, automatic: true);
                MarkIfFullyRestored(backup);
                return result.Finish(ActionOutcome.Failed, "Verification failed: " + string.Join("; ", breaks) + ". " + restored);
            }
            result.Verify("All " + approved.Changes.Count + " file(s) contain exactly the intended bytes.");
            result.Verify("The working copy now reads as: " + after.StateLabel + ".");
            // When no index existed beforehand, the message says staging could not be compared
            // instead of claiming it is unchanged.
            result.Verify(indexShaBefore != null ? "The Git index (staging) is byte-for-byte unchanged." : "Git index not found, so staging could not be compared.");
            result.Verify("Rollback is available: backup " + backup.BackupId + ".");
            return result.Finish(ActionOutcome.Success, "Repaired and verified. " + approved.Wt.ShortName + " now has the verified cleanup launchers.");
        }

        // ------------------------------------------------------------------
        // Rollback
        // ------------------------------------------------------------------
        public ActionResult Rollback(string backupId, CancellationToken token) {
            var result = new ActionResult { RepairId = RollbackId, Title = "Roll back file repair " + backupId, StartedUtc = DateTime.UtcNow };
            // The backup is found by parsing every manifest. ListBackups skips one that fails to
            // parse, so its id reads as not found.
            BackupRecord backup = ListBackups().FirstOrDefault(b => b.BackupId == backupId);
            if (backup == null) return result.Finish(ActionOutcome.Refused, "Backup " + backupId + " was not found.");
            result.Title = "Roll back the cleanup repair in " + backup.WorktreeName;
            // A backup already marked rolled back is refused, whether that earlier rollback was
            // manual or automatic.
            if (backup.RolledBackUtc.HasValue)
                return result.Finish(ActionOutcome.Refused, "This repair was already rolled back on " + TimeUtil.DisplayWithZone(backup.RolledBackUtc.Value) + ".");
            // As in Apply, the token is consulted only before any change.
            if (token.IsCancellationRequested) return result.Finish(ActionOutcome.Cancelled, "Cancelled before anything was restored.");
            // Worktree comes from the manifest, so a moved or deleted working copy stops the
            // rollback here.
            if (!Directory.Exists(backup.Worktree))
                return result.Finish(ActionOutcome.Refused, "The working copy " + backup.Worktree + " no longer exists.");

            // Validate every manifest path BEFORE any action: a hand-edited
            // manifest must not direct deletion or copying outside the working copy.
            foreach (BackupEntry e in backup.Entries) {
                // Every entry is validated before any file is hashed or touched, and one bad entry
                // refuses the whole rollback.
                string entryProblem = UntrustedPathReason(backup.Worktree, e.Path);
                if (entryProblem != null)
                    return result.Finish(ActionOutcome.Refused, "Nothing was restored: the backup record is not usable (" + entryProblem + ").");
            }

            // Dry run: a file is restored only if it still holds what the repair wrote.
            var blockers = new List<string>();
            // Counts files that still hold the repair's bytes and so need putting back.
            int guarded = 0;
            foreach (BackupEntry e in backup.Entries) {
                string full = Path.Combine(backup.Worktree, e.Path.Replace('/', '\\'));
                string now = File.Exists(full) ? Hashing.Sha256Hex(File.ReadAllBytes(full)) : null;
                // Worked cases: a missing file whose OriginalSha is null matches and is skipped; a
                // file edited after the repair matches neither hash and becomes a blocker; a file
                // holding NewSha is counted.
                if (now == e.OriginalSha) continue; // already original
                if (now != e.NewSha) {
                    blockers.Add(e.Path + (now == null ? " (now missing)" : " (edited since the repair)"));
                    continue;
                }
                guarded++;
                // The saved original is read back when the file is restored; it must
                // still match its recorded digest before anything trusts it.
                if (!e.Created) {
                    // For a modified file, the saved copy is read and hashed now. A deleted or
                    // damaged backup copy therefore blocks the rollback before anything is
                    // restored.
                    string originalPathFull = Path.Combine(backup.Folder, "original", e.Path.Replace('/', '\\'));
                    if (!File.Exists(originalPathFull)) blockers.Add(e.Path + " (its saved original is missing)");
                    else if (Hashing.Sha256Hex(File.ReadAllBytes(originalPathFull)) != e.OriginalSha)
                        blockers.Add(e.Path + " (its saved original is damaged)");
                }
            }
            // All or nothing: one blocker means no file is restored.
            if (blockers.Count > 0)
                return result.Finish(ActionOutcome.Refused, "Nothing was restored: these files cannot be put back safely, and rolling back would overwrite work or use a bad copy: " + string.Join(", ", blockers) + ".");

            // When every file already holds its original, the backup is closed without the
            // active-use check, because nothing will be written.
            if (guarded == 0) {
                backup.RolledBackUtc = DateTime.UtcNow;
                SaveBackup(backup);
                return result.Finish(ActionOutcome.Success, "Nothing needed restoring: every file already holds its original content. The repair is now marked as rolled back.");
            }

            // The manifest holds only the working copy's path and name, so ActiveUse receives a
            // WorktreeRef built from them, with MainPath equal to Path.
            var active = ActiveUse(new WorktreeRef { Path = backup.Worktree, MainPath = backup.Worktree, ProjectName = backup.WorktreeName });
            active.AddRange(WorktreeInspector.GitOperationInProgress(backup.Worktree));
            if (active.Count > 0)
                return result.Finish(ActionOutcome.Refused, "Nothing was restored: this working copy is in use (" + string.Join("; ", active.Take(5)) + ").");

            // Restore re-checks every entry itself. A file edited between the dry run and this
            // call is left untouched and then shows up in the verification below.
            string detail = Restore(backup, automatic: false);
            var stillDiffer = new List<string>();
            foreach (BackupEntry e in backup.Entries) {
                string full = Path.Combine(backup.Worktree, e.Path.Replace('/', '\\'));
                // Each file must now hash to OriginalSha; a missing file hashes as null.
                string now = File.Exists(full) ? Hashing.Sha256Hex(File.ReadAllBytes(full)) : null;
                if (now != e.OriginalSha) stillDiffer.Add(e.Path);
                else result.Verify(e.Path + (e.Created ? ": removed again (it did not exist before the repair)." : ": identical to the original (sha256 " + Hashing.Short(e.OriginalSha) + ")."));
            }
            // RolledBackUtc stays unset on a partial result, so the same backup can be rolled back
            // again later.
            if (stillDiffer.Count > 0)
                return result.Finish(ActionOutcome.Partial, "Some files could not be restored: " + string.Join(", ", stillDiffer) + ". " + detail + " The backup is kept in " + backup.Folder + ".");
            // The backup is marked rolled back only after every file passed verification.
            backup.RolledBackUtc = DateTime.UtcNow;
            SaveBackup(backup);
            result.Step(detail);
            return result.Finish(ActionOutcome.Success, "Rolled back and verified: the original files are restored.");
        }

        /// <summary>Every readable backup, newest first.</summary>
        public List<BackupRecord> ListBackups() {
            var list = new List<BackupRecord>();
            // A missing backups directory means no backups, not an error.
            if (!Directory.Exists(backupsDir)) return list;
            foreach (string dir in Directory.GetDirectories(backupsDir)) {
                try {
                    string manifest = Path.Combine(dir, "manifest.json");
                    // Subfolders without manifest.json are skipped silently. A manifest that
                    // cannot be read or parsed is logged and skipped, so one bad backup does not
                    // hide the others.
                    if (File.Exists(manifest)) list.Add(BackupRecord.FromJson(Json.Parse(File.ReadAllText(manifest)), dir));
                } catch (Exception e) { Log.Write("Backup " + dir + " could not be read: " + e.Message); }
            }
            return list.OrderByDescending(b => b.CreatedUtc).ToList();
        }

        /// <summary>Why a manifest-recorded relative path cannot be trusted, or null.</summary>
        private static string UntrustedPathReason(string worktree, string relative) {
            // Checks run from simplest to broadest. Examples: "a/../b" fails on its ".." segment,
            // "a//b" on its empty segment, "C:x" on the colon, and "/x" because it becomes "\x",
            // which is rooted.
            if (string.IsNullOrWhiteSpace(relative)) return "an entry has no path";
            string rel = relative.Replace('/', '\\');
            if (Path.IsPathRooted(rel) || rel.Contains(":")) return relative + " is not a relative path";
            foreach (string seg in rel.Split('\\'))
                if (seg == ".." || seg == "." || seg.Length == 0)
                    return relative + " is not a plain path inside the working copy";
            // Containment is checked on the combined full path before the inspector's own path
            // rules are applied.
            if (!PathUtil.IsInside(Path.Combine(worktree, rel), worktree))
                return relative + " leads outside the working copy";
            return WorktreeInspector.UnsafePathReason(worktree, rel);
        }

        /// <summary>Puts back every file that still holds exactly what the repair wrote and whose saved original is intact.</summary>
        private static string Restore(BackupRecord backup, bool automatic) {
            // Files that are already original add to no counter, so a no-op reports 0 restored, 0
            // removed.
            int restored = 0, removed = 0, skipped = 0;
            foreach (BackupEntry e in backup.Entries) {
                string full = Path.Combine(backup.Worktree, e.Path.Replace('/', '\\'));
                try {
                    // Entries are re-validated here too: recovery must never
                    // delete or copy from outside the backup/worktree roots.
                    if (UntrustedPathReason(backup.Worktree, e.Path) != null) { skipped++; continue; }
                    string now = File.Exists(full) ? Hashing.Sha256Hex(File.ReadAllBytes(full)) : null;
                    if (now == e.OriginalSha) continue;                 // already original
                    if (now != e.NewSha) { skipped++; continue; }       // edited since: never overwrite
                    // A file the repair created is deleted rather than restored; it was reached
                    // only because it still hashes to NewSha.
                    if (e.Created) { File.Delete(full); removed++; continue; }
                    string original = Path.Combine(backup.Folder, "original", e.Path.Replace('/', '\\'));
                    byte[] bytes = File.ReadAllBytes(original);
                    // The saved original is hashed again right before use. On a mismatch the file
                    // is skipped instead of being written with a wrong copy.
                    if (Hashing.Sha256Hex(bytes) != e.OriginalSha) { skipped++; continue; }
                    AtomicFile.WriteAllBytes(full, bytes);
                    restored++;
                } catch (Exception x) { skipped++; Log.Write("Restore of " + full + " failed: " + x.Message); }
            }
            // Remove directories we created, deepest first, only if now empty.
            foreach (string d in backup.CreatedDirectories.OrderByDescending(d => d.Length)) {
                // Sorting by string length tries each child before its parent, because a child's
                // full path is longer. For example, a\b is tried before a, so a may be empty by
                // the time it is checked.
                try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch (Exception) { /* leave it */ }
            }
            // Example: two restored and one skipped reads "2 restored, 0 removed, 1 left untouched
            // …"; the skipped clause appears only when its count is above zero.
            return (automatic ? "The files were put back automatically: " : "")
                 + restored + " restored, " + removed + " removed"
                 + (skipped > 0 ? ", " + skipped + " left untouched because they no longer hold what the repair wrote or could not be restored safely" : "") + ".";
        }

        /// <summary>Closes an automatic recovery when every file is byte-for-byte back to the original.</summary>
        private static void MarkIfFullyRestored(BackupRecord backup) {
            // Any exception, whether from reading a file or saving the manifest, is logged and
            // leaves the backup open.
            try {
                foreach (BackupEntry e in backup.Entries) {
                    string full = Path.Combine(backup.Worktree, e.Path.Replace('/', '\\'));
                    string now = File.Exists(full) ? Hashing.Sha256Hex(File.ReadAllBytes(full)) : null;
                    // One file not back at its original leaves the backup open for a manual
                    // rollback.
                    if (now != e.OriginalSha) return;
                }
                backup.RolledBackUtc = DateTime.UtcNow;
                SaveBackup(backup);
            } catch (Exception e) { Log.Write("Backup " + backup.BackupId + " could not be closed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Backup bookkeeping
        // ------------------------------------------------------------------
        private BackupRecord CreateBackup(RepairPlan plan) {
            DateTime now = DateTime.UtcNow;
            // The id is a timestamp plus the first six hex characters of a new GUID, so two
            // backups with the same stamp are unlikely to share a folder name.
            string id = TimeUtil.FileStamp(now) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var backup = new BackupRecord {
                BackupId = id,
                Folder = Path.Combine(backupsDir, id),
                CreatedUtc = now,
                Worktree = plan.Wt.Path,
                WorktreeName = plan.Wt.ShortName,
                ReferenceLabel = plan.Reference.Label,
                AppVersion = BuildInfo.Version + " (" + BuildInfo.BuildId + ")"
            };
            // Creates the backup folder, its original subfolder and any missing parents, including
            // backupsDir itself.
            Directory.CreateDirectory(Path.Combine(backup.Folder, "original"));
            foreach (FileChange c in plan.Changes) {
                // Hashes come from the approved plan: OriginalSha is the reviewed pre-repair hash,
                // and NewSha is the intended one.
                var entry = new BackupEntry { Path = c.RelPath, Created = c.Create, OriginalSha = c.ExpectedRawSha, NewSha = c.NewRawSha };
                if (!c.Create) {
                    string source = Path.Combine(plan.Wt.Path, c.RelPath.Replace('/', '\\'));
                    string copy = Path.Combine(backup.Folder, "original", c.RelPath.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    // With overwrite false, the copy throws if a file is already there, and any
                    // throw here aborts Apply before a write.
                    File.Copy(source, copy, overwrite: false);
                    // The copy is read back and hashed, so a source that changed after Apply's own
                    // check fails the backup.
                    if (Hashing.Sha256Hex(File.ReadAllBytes(copy)) != c.ExpectedRawSha)
                        throw new IOException("The saved copy of " + c.RelPath + " does not match the original.");
                }
                backup.Entries.Add(entry);
            }
            // The manifest is first written only after every original has been copied and
            // verified.
            SaveBackup(backup);
            return backup;
        }

        private static void SaveBackup(BackupRecord backup) {
            // Each save rewrites the whole manifest from the current in-memory record.
            AtomicFile.WriteAllText(Path.Combine(backup.Folder, "manifest.json"), Json.Write(backup.ToJson(), true));
        }

        /// <summary>Creates every missing directory from the worktree root down, inside the root only.</summary>
        private static List<string> CreateDirectories(string root, string dir) {
            var created = new List<string>();
            var chain = new Stack<string>();
            string cur = dir;
            // Walks upward from dir, stacking each missing directory until it reaches one that
            // exists or leaves root. With root C:\wt, only C:\wt present and dir C:\wt\a\b, the
            // stack holds C:\wt\a\b, then C:\wt\a.
            while (cur != null && !Directory.Exists(cur) && PathUtil.IsInside(cur, root)) { chain.Push(cur); cur = Path.GetDirectoryName(cur); }
            // Popping creates the chain top-down, C:\wt\a before C:\wt\a\b, and the returned list
            // keeps that order.
            while (chain.Count > 0) { string d = chain.Pop(); Directory.CreateDirectory(d); created.Add(d); }
            return created;
        }

        /// <summary>
        /// Writes a file's intended bytes. An existing file is replaced while its
        /// previous content is kept aside; if that content is not the reviewed
        /// original, it is put back and the write fails. New files are created
        /// exclusively.
        /// </summary>
        public static void WriteChecked(string full, FileChange c) {
            if (c.Create) {
                // FileMode.CreateNew throws IOException if the file already exists, so a file that
                // appeared after the pre-check is not overwritten.
                using (var fs = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    fs.Write(c.NewContent, 0, c.NewContent.Length);
                return;
            }
            // Sibling files hold the new bytes and the displaced content; a leftover .pchc-old is
            // deleted before the swap.
            string temp = full + ".pchc-new", saved = full + ".pchc-old";
            try {
                File.WriteAllBytes(temp, c.NewContent);
                if (File.Exists(saved)) File.Delete(saved);
                // File.Replace moves the new bytes into full and the previous content to saved in
                // one call. The content that was actually displaced can then be checked.
                File.Replace(temp, full, saved);
                // If the file changed between the pre-check and now, put it back untouched.
                if (Hashing.Sha256Hex(File.ReadAllBytes(saved)) != c.ExpectedRawSha) {
                    // Replacing full with saved and no backup name puts the displaced content back
                    // and removes the saved file.
                    File.Replace(saved, full, null);
                    throw new IOException(c.RelPath + " was changed by something else while the repair was being applied; it was put back exactly as it was.");
                }
                // On success the displaced content is discarded; the backup folder already holds a
                // verified copy of the original.
                File.Delete(saved);
            } finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { /* leave it */ } }
        }

        /// <summary>
        /// Builds the proposal text shown before applying and stores the plan itself as Target.
        /// </summary>
        public static ProposedAction ProposeApply(RepairPlan plan, string activeUseNote) {
            return new ProposedAction {
                RepairId = ApplyId,
                ShortLabel = plan.Wt.ShortName,
                Title = "Repair cleanup launchers in " + plan.Wt.ShortName + " (" + plan.Changes.Count + " file(s))",
                Description = plan.Describe(activeUseNote),
                Warning = "Writes " + plan.Changes.Count + " file(s) in this working copy. A backup is made and the change can be rolled back here.",
                CanRollBack = true,
                StopsProcesses = false,
                Target = plan
            };
        }

        /// <summary>
        /// Builds a plain-text description from the manifest fields. Target is the backup id
        /// string, the same value Rollback looks up.
        /// </summary>
        public static ProposedAction ProposeRollback(BackupRecord b) {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("WORKING COPY: " + b.Worktree);
            sb.AppendLine("REPAIR APPLIED: " + TimeUtil.DisplayWithZone(b.CreatedUtc) + " by PC Health Check " + b.AppVersion);
            sb.AppendLine("BACKUP: " + b.Folder);
            sb.AppendLine();
            sb.AppendLine("EXACT CHANGES");
            foreach (BackupEntry e in b.Entries)
                sb.AppendLine("  " + (e.Created ? "DELETE  " + e.Path + " (created by the repair)" : "RESTORE " + e.Path + " to its saved original"));
            sb.AppendLine();
            sb.AppendLine("SAFEGUARDS");
            sb.AppendLine("  - A file is only touched if it still holds exactly what the repair wrote.");
            sb.AppendLine("  - If any of these files was edited since, nothing is restored and you are told which.");
            sb.AppendLine("  - Refused while development, test or Git processes are using the working copy.");
            return new ProposedAction {
                RepairId = RollbackId,
                ShortLabel = b.WorktreeName + " (repaired " + TimeUtil.DisplayShort(b.CreatedUtc) + ")",
                Title = "Roll back the cleanup repair in " + b.WorktreeName + " (applied " + TimeUtil.DisplayShort(b.CreatedUtc) + ")",
                Description = sb.ToString(),
                Warning = "After rolling back, this working copy is unprotected again.",
                CanRollBack = false,
                StopsProcesses = false,
                Target = b.BackupId
            };
        }
    }
}

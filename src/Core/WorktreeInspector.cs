/*
 * Inspects a Git working copy's launcher files and package.json scripts against a reference,
 * classifies the copy, and plans exact repairs without writing anything. Inspect reads and hashes
 * each reference file and script into a WorktreeReport, and Decide turns those findings into
 * Verified, Outdated, NeedsReview or Uninspectable. Plan accepts only an Outdated report and
 * produces FileChange entries whose expected and new hashes let a later writer detect drift;
 * PlanPackageJson proves its text edit by re-parsing the result. RepairPlan.Describe renders a
 * review using TextDiff, the Git helpers look for in-progress operations by reading Git's own
 * files, and CodexTask builds a hand-off task text for copies the tool will not repair itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// Reads a working copy's launcher files and package.json and compares
    /// them with the reference. Nothing is changed while inspecting.
    /// Anything it cannot read is reported with its reason; nothing is guessed.
    /// </summary>
    public static class WorktreeInspector
    {
        /// <summary>
        /// Works in a fixed order: folder, package.json, each reference script, each reference
        /// file, then Decide. An early failure returns through Fail with State Uninspectable and a
        /// readable Problem, so missing folders, unparsable package.json, access denial and IO
        /// errors give a report rather than an exception. A read error on a single launcher file is
        /// recorded on that file's finding instead, and Decide later turns it into Uninspectable.
        /// </summary>
        public static WorktreeReport Inspect(WorktreeRef wt, CleanupReference reference)
        {
            var rep = new WorktreeReport { Wt = wt, Reference = reference };
            try
            {
                if (!Directory.Exists(wt.Path))
                    return Fail(rep, "The folder does not exist" + (wt.Prunable ? " (Git lists it as prunable)." : "."));

                string pkgPath = Path.Combine(wt.Path, "package.json");
                if (!File.Exists(pkgPath))
                    return Fail(rep, "package.json was not found.");

                // The raw bytes are kept on the report because Plan later needs the exact
                // original: its line-ending style, its BOM and its hash for drift detection.
                rep.PackageJsonRaw = File.ReadAllBytes(pkgPath);
                object pkg;
                // Parsing uses the normalized text. A root that is valid JSON but not an object,
                // such as an array, is rejected here too.
                if (!Json.TryParse(Hashing.NormalizeText(rep.PackageJsonRaw), out pkg) || Json.Obj(pkg) == null)
                    return Fail(rep, "package.json is not valid JSON.");

                object scripts = Json.Get(pkg, "scripts");
                foreach (var rs in reference.Scripts)
                {
                    object val = Json.Get(scripts, rs.Name);
                    // Present is true for any non-null value; a number or object is shown as "(not
                    // a text value)" and can never count as a matching command.
                    var sf = new ScriptFinding { Ref = rs, Present = val != null,
                        Actual = val as string ?? (val == null ? null : "(not a text value)") };
                    // Only a string value can match: the actual value is trimmed but the expected
                    // one is not, and the comparison is ordinal, so "  next dev " matches an
                    // expected "next dev" while "Next dev" does not.
                    sf.Ok = sf.Present && string.Equals((val as string ?? "").Trim(), rs.Expected, StringComparison.Ordinal);
                    rep.Scripts.Add(sf);
                }

                foreach (var rf in reference.Files)
                {
                    // The finding is added before its state is set, so every reference file yields
                    // exactly one finding even when the loop continues early.
                    var ff = new FileFinding { Ref = rf };
                    rep.Files.Add(ff);
                    string p = Path.Combine(wt.Path, rf.WindowsPath);
                    if (!File.Exists(p))
                    {
                        // A directory with the same name is a different problem from
                        // a missing file, and must not be silently repaired into a
                        // file that replaces it.
                        if (Directory.Exists(p)) { ff.State = FileState.Different; ff.Note = "a folder exists where the file is expected"; }
                        else ff.State = FileState.Missing;
                        continue;
                    }
                    byte[] raw;
                    string norm;
                    // An unreadable file is recorded on its own finding and the loop moves on, so
                    // one locked file does not stop the others from being inspected.
                    try
                    {
                        raw = File.ReadAllBytes(p);
                        ff.LastWriteUtc = File.GetLastWriteTimeUtc(p);
                    }
                    catch (Exception ex) { ff.State = FileState.Unreadable; ff.Note = ex.Message; continue; }
                    // Two hashes are kept: the raw one identifies the exact bytes a repair must
                    // find before overwriting, and the normalized one is what the reference and
                    // known-outdated hashes are compared with.
                    ff.RawSha = Hashing.Sha256Hex(raw);
                    ff.NormSha = Hashing.NormalizedSha256(raw);

                    // Case-insensitive so that hex digests written in either case compare equal.
                    if (string.Equals(ff.NormSha, rf.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        ff.State = FileState.Match;
                    }
                    else if (rf.Match == "suffix-from-marker")
                    {
                        // Only files marked suffix-from-marker get the looser check; a matching
                        // suffix gives MatchVariant with its explanation, otherwise the file falls
                        // back to the same known-outdated lookup as any other file.
                        norm = Hashing.NormalizeText(raw);
                        string why;
                        if (SuffixMatches(norm, rf, out why)) { ff.State = FileState.MatchVariant; ff.Note = why; }
                        else
                        {
                            // A normalized hash equal to one of the listed older versions gives
                            // KnownOutdated and keeps that entry, whose Repairable flag and note
                            // Plan consults; anything else is Different.
                            ff.Outdated = rf.KnownOutdated.FirstOrDefault(k => string.Equals(k.Sha256, ff.NormSha, StringComparison.OrdinalIgnoreCase));
                            ff.State = ff.Outdated != null ? FileState.KnownOutdated : FileState.Different;
                        }
                    }
                    else
                    {
                        ff.Outdated = rf.KnownOutdated.FirstOrDefault(k => string.Equals(k.Sha256, ff.NormSha, StringComparison.OrdinalIgnoreCase));
                        ff.State = ff.Outdated != null ? FileState.KnownOutdated : FileState.Different;
                    }
                }

                // Reached only when package.json parsed as an object, so every classification of
                // file findings, including Unreadable, happens in Decide.
                Decide(rep);
            }
            catch (UnauthorizedAccessException ex) { return Fail(rep, "Access was denied: " + ex.Message); }
            catch (IOException ex) { return Fail(rep, "It could not be read: " + ex.Message); }
            return rep;
        }

        /// <summary>
        /// Marks the whole report Uninspectable with one problem sentence and returns it, so a
        /// caller can return Fail(...) in one step.
        /// </summary>
        private static WorktreeReport Fail(WorktreeReport rep, string problem)
        {
            rep.State = WtState.Uninspectable;
            rep.Problem = problem;
            return rep;
        }

        /// <summary>
        /// Classifies from the required files only, in priority order: any Unreadable gives
        /// Uninspectable; all required files matching plus every script Ok gives Verified;
        /// otherwise Outdated when every required file is in a known state and no script holds a
        /// wrong value, else NeedsReview. Optional files never change the state and only add notes.
        /// </summary>
        private static void Decide(WorktreeReport rep)
        {
            var required = rep.Required.ToList();
            if (required.Any(f => f.State == FileState.Unreadable))
            {
                rep.State = WtState.Uninspectable;
                rep.Problem = "One or more launcher files could not be read.";
                return;
            }
            // MatchVariant counts as exact protection: the suffix comparison
            // already proved the part that starts and stops the processes is
            // identical to the reference.
            bool scriptsExact = required.All(f => f.State == FileState.Match || f.State == FileState.MatchVariant);
            // Every reference script counts here, and each must be present with exactly the
            // expected value.
            bool commandsExact = rep.Scripts.All(s => s.Ok);
            if (scriptsExact && commandsExact)
            {
                rep.State = WtState.Verified;
                if (required.Any(f => f.State == FileState.MatchVariant))
                    rep.Notes.Add("The entry file has unrelated differences from the reference; the part that starts and owns the processes is identical.");
            }
            else
            {
                // Considered only now that exact protection is ruled out.
                bool allKnown = required.All(f => f.State == FileState.Match || f.State == FileState.MatchVariant
                    || f.State == FileState.Missing || f.State == FileState.KnownOutdated);
                // A missing script is acceptable because Plan can add it, but a present and
                // different one forces NeedsReview. Example: required files Match and
                // KnownOutdated with one script missing gives Outdated.
                bool commandsSafe = rep.Scripts.All(s => s.Ok || !s.Present);
                rep.State = (allKnown && commandsSafe) ? WtState.Outdated : WtState.NeedsReview;
            }

            // Only optional files in the Different state are noted; a missing or outdated optional
            // file adds nothing.
            foreach (var f in rep.Files.Where(f => !f.Ref.Required && f.State == FileState.Different))
                rep.Notes.Add(f.Ref.Path + " (test file) differs from the reference; this does not affect protection.");
        }

        /// <summary>
        /// True when everything before the marker is an allowed preamble and
        /// everything from the marker on is identical (up to line endings and
        /// trailing whitespace). The preamble is explained, never ignored.
        /// </summary>
        public static bool SuffixMatches(string text, RefFile f, out string note)
        {
            note = null;
            // Without a marker there is no split point, so such a file can only match by hash.
            if (string.IsNullOrEmpty(f.Marker)) return false;

            // The marker is located in both the reference text and the inspected text, so each
            // side is split at its own position and the two preambles may differ in length.
            int start = f.Text.IndexOf(f.Marker, StringComparison.Ordinal);
            int pos = text.IndexOf(f.Marker, StringComparison.Ordinal);
            if (start < 0 || pos < 0) return false;
            // A second occurrence means the marker string is not unique in this
            // file; treat an ambiguous file as different rather than guess
            // where the preamble ends.
            if (pos != text.LastIndexOf(f.Marker, StringComparison.Ordinal)) return false;

            // Both suffixes are canonicalized before comparing, so trailing whitespace never
            // decides the result; for example "end  \n\n" and "end" both become "end".
            string suffixRef = Canonical(f.Text.Substring(start));
            string suffixIn = Canonical(text.Substring(pos));
            if (suffixRef != suffixIn) return false;

            // Forbidden strings are searched across the whole preamble, so a single hit rejects
            // the variant even when every line matches an allowed pattern.
            string preamble = text.Substring(0, pos);
            foreach (var bad in f.PreambleForbidden)
                if (preamble.IndexOf(bad, StringComparison.Ordinal) >= 0) return false;
            // With no allowed patterns any preamble free of forbidden strings passes; with
            // patterns, every piece from splitting on newlines must match at least one, including
            // the empty piece after the last newline when the marker starts a line, and the single
            // empty piece when the marker is at position zero.
            if (f.PreambleAllowed.Count > 0)
            {
                foreach (var line in preamble.Split('\n'))
                {
                    string l = line.TrimEnd();
                    if (!f.PreambleAllowed.Any(rx => rx.IsMatch(l))) return false;
                }
            }
            note = "the lines before \"" + f.Marker + "\" differ from the reference (unrelated to process cleanup)";
            return true;
        }

        private static string Canonical(string text)
        {
            // Trims trailing spaces, tabs and carriage returns from each line and then trailing
            // whitespace from the whole text; leading whitespace and blank lines in between are
            // kept.
            return string.Join("\n", text.Split('\n').Select(l => l.TrimEnd())).TrimEnd();
        }

        // -------------------------------------------------------------
        // Planning
        // -------------------------------------------------------------

        /// <summary>
        /// Works out the exact, bounded file changes that would bring this
        /// working copy to the reference. Pure decision-making: nothing is
        /// written here, and an unprovable step produces blockers rather
        /// than a plan.
        /// </summary>
        public static RepairPlan Plan(WorktreeReport rep)
        {
            // Any state other than Outdated returns a plan with one blocker and no changes, which
            // Feasible reports as not feasible.
            var plan = new RepairPlan { Wt = rep.Wt, Reference = rep.Reference };
            if (rep.State != WtState.Outdated)
            {
                plan.Blockers.Add(rep.State == WtState.NeedsReview
                    ? "Some launcher files or commands were customized, so the starting point is not a known version."
                    : "Only an outdated working copy with known contents can be repaired automatically.");
                return plan;
            }
            // The line-ending style for every new file comes from package.json's raw bytes; the
            // label is kept for the review.
            string eol = DetectEol(rep.PackageJsonRaw);
            plan.Eol = eol == "\r\n" ? "CRLF" : "LF";

            foreach (var f in rep.Required)
            {
                if (f.State == FileState.Match || f.State == FileState.MatchVariant) continue;
                // When State is KnownOutdated, Outdated is never null, because Inspect sets that
                // state only when a known version was found.
                if (f.State == FileState.KnownOutdated && !f.Outdated.Repairable)
                {
                    plan.Blockers.Add(f.Ref.Path + " is an older version that the reference file cannot simply replace: " + f.Outdated.Note);
                    continue;
                }
                // Only the entry role blocks when missing; missing files with other roles fall
                // through and are planned as creations.
                if (f.State == FileState.Missing && f.Ref.Role == "entry")
                {
                    plan.Blockers.Add(f.Ref.Path + " is missing, so it is not known how this working copy starts its development server.");
                    continue;
                }
                // A missing dependency adds a blocker without skipping this file. The change is
                // still built, but the blocker check at the end discards it.
                foreach (var req in f.Ref.Requires)
                    if (!File.Exists(Path.Combine(rep.Wt.Path, req.Replace('/', '\\'))))
                        plan.Blockers.Add("The reference " + f.Ref.Path + " needs " + req + ", which this working copy does not have.");

                // Checked on the live file system at planning time; a link or folder in the path
                // adds a blocker and skips this file.
                string unsafeReason = UnsafePathReason(rep.Wt.Path, f.Ref.WindowsPath);
                if (unsafeReason != null) { plan.Blockers.Add(unsafeReason); continue; }

                // Each \n in the reference text becomes \r\n for CRLF, so the bytes and NewRawSha
                // match exactly what will be on disk. Encoding.UTF8.GetBytes writes no BOM.
                byte[] content = Encoding.UTF8.GetBytes(eol == "\n" ? f.Ref.Text : f.Ref.Text.Replace("\n", "\r\n"));
                // ExpectedRawSha is the hash of the bytes just inspected, letting a writer compare
                // it right before writing to detect a file changed since; null marks a creation.
                // The revision in the summary is cut to at most nine characters.
                plan.Changes.Add(new FileChange {
                    RelPath = f.Ref.Path, Create = f.State == FileState.Missing,
                    ExpectedRawSha = f.State == FileState.Missing ? null : f.RawSha,
                    NewContent = content, NewRawSha = Hashing.Sha256Hex(content),
                    Summary = f.State == FileState.Missing
                        ? "create from reference (" + f.Ref.Text.Split('\n').Length + " lines)"
                        : "replace known older version (" + (f.Outdated.SourceRevision ?? "").Substring(0, Math.Min(9, (f.Outdated.SourceRevision ?? "").Length)) + ") with the reference version",
                });
            }

            // package.json is planned after the files so that its blockers join the same list.
            PlanPackageJson(rep, plan, eol);

            // Any blocker discards every change, file and package.json alike, so a plan is all or
            // nothing.
            if (plan.Blockers.Count > 0) plan.Changes.Clear();
            return plan;
        }

        /// <summary>
        /// Adds each missing script as a new line right after its InsertAfter anchor, editing the
        /// original text rather than re-serializing, so formatting and key order stay as they were.
        /// It stops at the first blocker and then adds no change for package.json.
        /// </summary>
        private static void PlanPackageJson(WorktreeReport rep, RepairPlan plan, string eol)
        {
            if (rep.Scripts.All(s => s.Ok)) return;

            // Decode strictly: a file that is not valid UTF-8 cannot be edited
            // without risking damage to it. Failing to produce a verified edit
            // means blockers, never a crash.
            bool hadBom = rep.PackageJsonRaw.Length >= 3 && rep.PackageJsonRaw[0] == 0xEF
                && rep.PackageJsonRaw[1] == 0xBB && rep.PackageJsonRaw[2] == 0xBF;
            string original;
            try
            {
                // throwOnInvalidBytes is true, so invalid UTF-8 raises DecoderFallbackException
                // instead of being replaced silently; the BOM bytes are skipped so the text starts
                // at the first character.
                original = new UTF8Encoding(false, true).GetString(
                    rep.PackageJsonRaw, hadBom ? 3 : 0, rep.PackageJsonRaw.Length - (hadBom ? 3 : 0));
            }
            catch (DecoderFallbackException)
            {
                plan.Blockers.Add("package.json is not valid UTF-8 text, so it cannot be edited without risking damage to it.");
                return;
            }
            string text = original;

            // Records each name and value added, used both to prove the edit and to write the
            // summary.
            var added = new Dictionary<string, string>();
            foreach (var s in rep.Scripts)
            {
                if (s.Ok) continue;
                // Plan only calls this for Outdated reports, whose non-Ok scripts are all missing,
                // so these checks guard the rule rather than the usual path.
                if (s.Present) { plan.Blockers.Add("package.json already has a different \"" + s.Ref.Name + "\" command."); return; }
                if (string.IsNullOrEmpty(s.Ref.InsertAfter)) { plan.Blockers.Add("package.json has no \"" + s.Ref.Name + "\" command and there is no known place to add it."); return; }
                // Because text is updated each round, an anchor can be a script inserted earlier
                // in this same loop when the reference lists it first.
                var after = rep.Reference.Scripts.First(x => x.Name == s.Ref.InsertAfter);
                // Matches one whole line holding exactly the anchor's quoted key and expected
                // value, with optional spaces or tabs, an optional comma captured in group 2 and
                // an optional \r before the line end; group 1 captures the indentation. Example: '
                // "dev": "next dev",' gives four spaces and a comma.
                var rx = new Regex("^([ \\t]*)" + Regex.Escape(JsonString(after.Name)) + "[ \\t]*:[ \\t]*" + Regex.Escape(JsonString(after.Expected)) + "[ \\t]*(,?)[ \\t]*\\r?$", RegexOptions.Multiline);
                var ms = rx.Matches(text);
                // Exactly one match is required; zero or several lines leave no unambiguous place
                // to insert.
                if (ms.Count != 1) { plan.Blockers.Add("The \"" + after.Name + "\" line in package.json is not in the expected form, so the new command cannot be placed safely."); return; }
                var m = ms[0];
                string indent = m.Groups[1].Value;
                bool hadComma = m.Groups[2].Value == ",";
                // Insert a complete new line right after the anchor line, in the
                // file's dominant line-ending style.
                int anchorEnd = text.IndexOf('\n', m.Index);
                // The new line copies the anchor's indentation, uses one space after the colon,
                // and ends with a comma only when the anchor had one, so it takes over the
                // anchor's position in the list.
                string inserted = indent + JsonString(s.Ref.Name) + ": " + JsonString(s.Ref.Expected) + (hadComma ? "," : "");
                if (hadComma)
                {
                    // With a comma, the anchor is not the last entry: the new line goes after the
                    // anchor's newline and ends with eol. If the anchor line has no newline after
                    // it, the new line is appended after an eol.
                    text = anchorEnd < 0 ? text + eol + inserted : text.Substring(0, anchorEnd + 1) + inserted + eol + text.Substring(anchorEnd + 1);
                }
                else
                {
                    // The anchor is probably the last entry, with no comma after
                    // it; adding our entry makes the comma necessary there.
                    int fileEnd = m.Index + m.Length - (m.Value.EndsWith("\r", StringComparison.Ordinal) ? 1 : 0);
                    string before = text.Substring(0, fileEnd).TrimEnd(' ', '\t') + ",";
                    string rest = text.Substring(fileEnd);
                    text = before + eol + inserted + rest;
                }
                added[s.Ref.Name] = s.Ref.Expected;
            }

            // Prove, before writing, that only the new entries changed: the
            // re-parsed "before" and "after" documents must be identical except
            // for the names we added.
            object beforeDoc, afterDoc;
            // The original's scripts object gets the added entries applied in memory, and the edit
            // is accepted only if that equals the parsed edited document, which rules out any
            // other change to the parsed values.
            if (!Json.TryParse(original, out beforeDoc) || !Json.TryParse(text, out afterDoc))
            {
                plan.Blockers.Add("The edited package.json would not be valid JSON.");
                return;
            }
            var bo = Json.Obj(beforeDoc);
            var bs = Json.Obj(Json.Get(bo, "scripts"));
            if (bs == null) { plan.Blockers.Add("package.json has no \"scripts\" section."); return; }
            foreach (var kv in added) bs[kv.Key] = kv.Value;
            if (!Json.DeepEquals(bo, afterDoc))
            {
                plan.Blockers.Add("The package.json edit could not be proven to change only the new commands.");
                return;
            }
            // GetBytes writes no BOM, so the original one is prepended below when the file had it.
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            // Never strip the file's own BOM; taking it away would be an
            // unrelated change to the file.
            byte[] keptBom = bytes;
            if (hadBom)
            {
                keptBom = new byte[bytes.Length + 3];
                keptBom[0] = 0xEF; keptBom[1] = 0xBB; keptBom[2] = 0xBF;
                Buffer.BlockCopy(bytes, 0, keptBom, 3, bytes.Length);
            }
            // ExpectedRawSha hashes the raw bytes as inspected, BOM included, and OldText is the
            // decoded original used for the review diff.
            plan.Changes.Add(new FileChange {
                RelPath = "package.json", Create = false, ExpectedRawSha = Hashing.Sha256Hex(rep.PackageJsonRaw),
                NewContent = keptBom, NewRawSha = Hashing.Sha256Hex(keptBom), OldText = original,
                Summary = "add " + string.Join(" and ", added.Keys.Select(k => "\"" + k + "\"")) + " (no other line changes)",
            });
        }

        /// <summary>
        /// Gives the quoted JSON form of a string, used both to build the anchor pattern and to
        /// write the inserted line, so both agree on escaping.
        /// </summary>
        private static string JsonString(string s) { return Json.Write(s, false); }

        /// <summary>
        /// Counts line feeds by the byte before each; CRLF wins only with a strict majority, so
        /// ties and text without line breaks give LF. Example: three CRLF and three bare LF give
        /// "\n".
        /// </summary>
        private static string DetectEol(byte[] raw)
        {
            int crlf = 0, lf = 0;
            for (int i = 0; i < raw.Length; i++)
                if (raw[i] == 0x0A) { if (i > 0 && raw[i - 1] == 0x0D) crlf++; else lf++; }
            return crlf > lf ? "\r\n" : "\n";
        }

        /// <summary>
        /// Returns why repairing this path would not be safe, or null. Repairing
        /// must never follow a junction or symlink out of the worktree, and must
        /// never overwrite a path that is not an ordinary file.
        /// </summary>
        public static string UnsafePathReason(string root, string relativeWindowsPath)
        {
            // Walks the path one component at a time from the root, so a link in any folder along
            // the way is caught before the final file is reached. A component that does not exist
            // yet is passed over, which lets missing folders and files be created.
            string p = root;
            string[] parts = relativeWindowsPath.Split('\\');
            for (int i = 0; i < parts.Length; i++)
            {
                p = Path.Combine(p, parts[i]);
                bool last = i == parts.Length - 1;
                if (Directory.Exists(p))
                {
                    if (last) return p + " is a folder where a file is expected.";
                    // Directory.Exists follows links, so the attributes of the entry itself are
                    // read to tell a junction or symbolic link from a real folder.
                    if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                        return p + " is a link to another location; files are not written through links.";
                    continue;
                }
                if (File.Exists(p))
                {
                    if (!last) return p + " is a file where a folder is expected.";
                    if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                        return p + " is a link; it is not overwritten.";
                }
            }
            return null;
        }

        /// <summary>
        /// In-progress Git operations for this working copy, read from Git's
        /// own paths (which need not be .git folders: linked working copies
        /// keep them under the main repository). Never runs git.
        /// </summary>
        public static List<string> GitOperationInProgress(string worktreePath)
        {
            // An empty list means no marker was found; failing to locate or read the Git folder
            // adds an entry, so an unknown state is never returned as empty.
            var found = new List<string>();
            try
            {
                string gitPath = Path.Combine(worktreePath, ".git");
                string gitDir = null;
                if (Directory.Exists(gitPath)) gitDir = gitPath;
                else if (File.Exists(gitPath))
                {
                    // A linked worktree has a .git file whose first line is "gitdir: <path>";
                    // Substring(7) skips "gitdir:", and a relative path is resolved against the
                    // worktree folder.
                    string first = File.ReadAllLines(gitPath).FirstOrDefault() ?? "";
                    if (first.StartsWith("gitdir:", StringComparison.OrdinalIgnoreCase))
                    {
                        string p = first.Substring(7).Trim();
                        gitDir = Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(worktreePath, p));
                    }
                }
                if (gitDir == null || !Directory.Exists(gitDir))
                {
                    found.Add("its Git folder could not be located");
                    return found;
                }
                // Each marker file or rebase folder found adds its own entry, so several
                // operations can be reported together.
                foreach (var marker in new[] { "index.lock", "MERGE_HEAD", "CHERRY_PICK_HEAD", "REVERT_HEAD", "BISECT_LOG" })
                    if (File.Exists(Path.Combine(gitDir, marker))) found.Add("Git marker " + marker + " is present");
                foreach (var d in new[] { "rebase-merge", "rebase-apply" })
                    if (Directory.Exists(Path.Combine(gitDir, d))) found.Add("a rebase is in progress (" + d + ")");
            }
            catch (Exception ex) { found.Add("its Git state could not be read: " + ex.Message); }
            return found;
        }

        /// <summary>
        /// The index file of this working copy. Linked worktrees keep it under
        /// the main repository's .git, so the gitdir pointer is resolved.
        /// Null when it cannot be located, which the caller must treat as unsafe.
        /// </summary>
        public static string GitIndexPath(string worktreePath)
        {
            // Resolves the Git folder the same way as GitOperationInProgress, but exceptions from
            // reading the .git file reach the caller and neither the folder nor the index is
            // checked to exist; null only when there is no .git entry or no gitdir line.
            string gitPath = Path.Combine(worktreePath, ".git");
            string gitDir = null;
            if (Directory.Exists(gitPath)) gitDir = gitPath;
            else if (File.Exists(gitPath))
            {
                string first = File.ReadAllLines(gitPath).FirstOrDefault() ?? "";
                if (first.StartsWith("gitdir:", StringComparison.OrdinalIgnoreCase))
                {
                    string p = first.Substring(7).Trim();
                    gitDir = Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(worktreePath, p));
                }
            }
            return gitDir == null ? null : Path.Combine(gitDir, "index");
        }

        /// <summary>
        /// The text handed to Codex when PC Health Check will not repair a
        /// working copy itself. Self-contained and bounded.
        /// </summary>
        public static string CodexTask(WorktreeReport rep, IEnumerable<string> reasons)
        {
            // Writes a fixed sequence of sections: header, findings, reasons, numbered steps and
            // constraints. Findings skip the first line of DetailLines. Steps 1 to 3 are fixed,
            // each RepairTaskNote takes the next number from 4, and the re-run step follows; with
            // two notes they are 4 and 5 and the re-run is 6.
            var r = rep.Reference;
            var sb = new StringBuilder();
            sb.AppendLine("Task: bring the process-cleanup launchers in ONE working copy of " + (rep.Wt.ProjectName ?? "the project") + " up to the reference version.");
            sb.AppendLine();
            sb.AppendLine("Working copy: " + rep.Wt.Path);
            sb.AppendLine("Git: " + (rep.Wt.Detached ? "detached HEAD" : "branch " + rep.Wt.Branch) + " at " + rep.Wt.Head);
            sb.AppendLine("Reference: revision " + r.SourceRevision + " (" + r.SourceRevisionDate + ") of the project's repository; project pack \"" + r.Id + "\" v" + r.Version + ".");
            sb.AppendLine("Generated by PC Health Check " + BuildInfo.Version + " on " + TimeUtil.DisplayWithZone(rep.InspectedUtc) + ".");
            sb.AppendLine();
            sb.AppendLine("What PC Health Check found (by reading the files, not the commit):");
            foreach (var line in rep.DetailLines().Skip(1)) sb.AppendLine(line);
            sb.AppendLine();
            sb.AppendLine("Why it did not repair this itself:");
            foreach (var reason in reasons) sb.AppendLine("  - " + reason);
            sb.AppendLine();
            sb.AppendLine("What is needed:");
            sb.AppendLine("  1. Inspect this working copy first (git status, git diff) and keep every unrelated change, staged or not.");
            sb.AppendLine("  2. Make these paths equivalent to the reference revision, merging by hand where they were customized:");
            foreach (var f in r.Files.Where(f => f.Required)) sb.AppendLine("       " + f.Path);
            sb.AppendLine("     (git show " + r.ShortRevision + ":<path> prints the reference version of a file.)");
            sb.AppendLine("  3. package.json must contain exactly these commands; change no other line:");
            foreach (var s in r.Scripts) sb.AppendLine("       \"" + s.Name + "\": \"" + s.Expected + "\"");
            int step = 4;
            foreach (var note in r.RepairTaskNotes) sb.AppendLine("  " + (step++) + ". " + note);
            sb.AppendLine("  " + step + ". Run PC Health Check again; this working copy must show as verified.");
            sb.AppendLine();
            sb.AppendLine("Constraints:");
            sb.AppendLine("  - Do not reset, rebase, merge, delete this worktree, discard untracked files or install dependencies to get there.");
            sb.AppendLine("  - Do not stop running previews, tests or other processes, and do not start a release.");
            sb.AppendLine("  - Work only inside the working copy named above.");
            return sb.ToString();
        }
    }

    /// <summary>
    /// One exact file change. NewContent is what will be written; OldText,
    /// when known, is the original text shown in the review.
    /// </summary>
    public sealed class FileChange
    {
        /// <summary>
        /// Relative path with forward slashes; Describe converts it to backslashes when it reads
        /// the current file.
        /// </summary>
        public string RelPath;
        public bool Create;
        public string ExpectedRawSha;   // null when Create
        /// <summary>
        /// The exact bytes to write, with line endings and any BOM already applied; NewRawSha is
        /// their hash.
        /// </summary>
        public byte[] NewContent;
        public string NewRawSha;
        public string Summary;
        /// <summary>
        /// Set only by the package.json change; for launcher files it stays null and Describe reads
        /// the current file instead.
        /// </summary>
        public string OldText;
    }

    public sealed class RepairPlan
    {
        public WorktreeRef Wt;
        public CleanupReference Reference;
        public string Eol;              // "LF" or "CRLF", for the review
        public List<FileChange> Changes = new List<FileChange>();
        public List<string> Blockers = new List<string>();
        /// <summary>
        /// Needs both no blockers and at least one change.
        /// </summary>
        public bool Feasible { get { return Blockers.Count == 0 && Changes.Count > 0; } }

        /// <summary>
        /// Joins each change's path, create flag, expected hash (or "absent") and new hash in plan
        /// order, so equal signatures mean the same writes over the same starting contents.
        /// </summary>
        public string Signature
        {
            get { return string.Join(";", Changes.Select(c => c.RelPath + "|" + c.Create + "|" + (c.ExpectedRawSha ?? "absent") + "|" + c.NewRawSha)); }
        }

        /// <summary>
        /// Writes the summary, the safeguards, an optional note and then one diff per change. For a
        /// changed file the old text is OldText or, when null, the current file read from disk,
        /// with an empty string if that read fails; both sides are normalized and diffed with two
        /// lines of context.
        /// </summary>
        public string Describe(string activeUseNote)
        {
            var sb = new StringBuilder();
            sb.AppendLine("WORKING COPY: " + Wt.Path);
            sb.AppendLine("REFERENCE: " + Reference.Label);
            sb.AppendLine();
            sb.AppendLine("EXACT CHANGES (" + Changes.Count + " file(s), line endings " + Eol + ")");
            foreach (var c in Changes) sb.AppendLine("  " + (c.Create ? "CREATE " : "MODIFY ") + c.RelPath + " - " + c.Summary);
            sb.AppendLine();
            sb.AppendLine("SAFEGUARDS");
            sb.AppendLine("  - Every existing file above is backed up first; the repair can be rolled back from this tool.");
            sb.AppendLine("  - Contents are re-read immediately before writing; if anything changed, nothing is written.");
            sb.AppendLine("  - Refused if development, test or Git processes are using this working copy, or a Git operation is in progress.");
            sb.AppendLine("  - Git is not asked to change anything: no reset, merge, staging change or dependency install.");
            sb.AppendLine("  - Afterwards the complete cleanup setup is verified; if that fails the files are restored.");
            sb.AppendLine("  - The new files will show as local changes in Git. When this branch later receives the published fix through Git, Git may ask you to remove these local copies first; rolling back here does that.");
            if (!string.IsNullOrEmpty(activeUseNote)) { sb.AppendLine(); sb.AppendLine("RIGHT NOW: " + activeUseNote); }
            foreach (var c in Changes)
            {
                sb.AppendLine();
                sb.AppendLine("=== " + (c.Create ? "NEW FILE " : "CHANGED FILE ") + c.RelPath + " ===");
                if (c.Create) sb.Append(TextDiff.AllAdded(Hashing.NormalizeText(c.NewContent)));
                else
                {
                    string old = c.OldText;
                    if (old == null) try { old = Hashing.NormalizeText(File.ReadAllBytes(Path.Combine(Wt.Path, c.RelPath.Replace('/', '\\')))); } catch (Exception) { old = ""; }
                    sb.Append(TextDiff.Unified(Hashing.NormalizeText(Encoding.UTF8.GetBytes(old)), Hashing.NormalizeText(c.NewContent), 2));
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A small, dependency-free line diff for the review display. Longest
    /// common subsequence over lines; files here are a few KB at most.
    /// </summary>
    public static class TextDiff
    {
        /// <summary>
        /// Trailing newlines are dropped first so no empty last line is shown as added.
        /// </summary>
        public static string AllAdded(string text)
        {
            var sb = new StringBuilder();
            foreach (var line in text.TrimEnd('\n').Split('\n')) sb.Append("+ ").AppendLine(line);
            return sb.ToString();
        }

        public static string Unified(string oldText, string newText, int context)
        {
            // Both texts are split on \n after dropping trailing newlines; lcs[i, j] holds the
            // longest common subsequence length of a[i..] and b[j..], filled from the end.
            var a = oldText.TrimEnd('\n').Split('\n');
            var b = newText.TrimEnd('\n').Split('\n');
            int n = a.Length, m = b.Length;
            var lcs = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            var edits = new List<KeyValuePair<char, string>>();
            int x = 0, y = 0;
            // Walks forward: equal lines are kept, otherwise the side whose removal keeps the
            // longer remaining subsequence is taken, preferring deletion on ties, so removed lines
            // print before added ones within a change.
            while (x < n && y < m)
            {
                if (a[x] == b[y]) { edits.Add(new KeyValuePair<char, string>(' ', a[x])); x++; y++; }
                else if (lcs[x + 1, y] >= lcs[x, y + 1]) { edits.Add(new KeyValuePair<char, string>('-', a[x])); x++; }
                else { edits.Add(new KeyValuePair<char, string>('+', b[y])); y++; }
            }
            while (x < n) edits.Add(new KeyValuePair<char, string>('-', a[x++]));
            while (y < m) edits.Add(new KeyValuePair<char, string>('+', b[y++]));

            // Marks each changed line and up to context lines on each side; with context 2, a
            // change at index 10 keeps indexes 8 through 12.
            var keep = new bool[edits.Count];
            for (int i = 0; i < edits.Count; i++)
                if (edits[i].Key != ' ')
                    for (int k = Math.Max(0, i - context); k <= Math.Min(edits.Count - 1, i + context); k++) keep[k] = true;
            var sb = new StringBuilder();
            bool elided = false;
            for (int i = 0; i < edits.Count; i++)
            {
                if (!keep[i]) { elided = true; continue; }
                // A gap prints "  ..." only between kept lines, never before the first one.
                if (elided && sb.Length > 0) sb.AppendLine("  ...");
                elided = false;
                sb.Append(edits[i].Key).Append(' ').AppendLine(edits[i].Value);
            }
            if (sb.Length == 0) sb.AppendLine("  (no line changes)");
            return sb.ToString();
        }
    }

    public sealed class BackupEntry
    {
        public string Path;
        public bool Created;
        public string OriginalSha;
        public string NewSha;
    }
}

/*
 * Loads and checks cleanup reference packs, and defines the data that describes dev-tool processes
 * and worktrees. ReferenceStore.Load walks each subfolder of a references directory and hands it
 * to CleanupReference.LoadFromFolder. That method reads manifest.json and passes it to Build along
 * with a reader for the pack's "files" folder. Build checks every part of the manifest and throws
 * InvalidOperationException at the first problem, so a pack is either fully loaded or rejected.
 * Load records rejected folders in Problems instead of failing. LaunchRecords checks whether a
 * launcher's lease mutex exists and can signal its stop event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;

namespace PCHealthCheck.Core {
    /// <summary>
    /// One file entry of a pack. Content holds the bytes read from the pack, and Text is
    /// Hashing.NormalizeText of those same bytes.
    /// </summary>
    public sealed class RefFile {
        public string Path;
        public string Role;        // runtime | script | test
        public string Match;       // exact | semantic
        public string Marker;
        public string Sha256;
        public byte[] Content;
        public string Text;
        public List<string> PreambleForbidden = new List<string>();
        public List<Regex> PreambleAllowed = new List<Regex>();
        public List<string> Requires = new List<string>();
        public List<KnownOutdated> KnownOutdated = new List<KnownOutdated>();

        /// <summary>
        /// Only a Role of exactly "test" (case-sensitive) makes a file optional. Any other value,
        /// including an unrecognised one, counts as required.
        /// </summary>
        public bool Required { get { return Role != "test"; } }
        /// <summary>
        /// Manifest paths use forward slashes, so "src/app.js" becomes "src\app.js" here.
        /// </summary>
        public string WindowsPath { get { return Path.Replace('/', '\\'); } }
    }

    public sealed class RefScript {
        public string Name;
        public string Expected;
        public string InsertAfter;
    }

    public sealed class PackRule {
        public string Name;
        public string CommandLine;
        public ProcRole Role;
    }

    public sealed class CleanupReference {
        public string Id;
        public int Version;
        public string Title;
        public string SourceRepository;
        public string SourceRevision;
        public string SourceRevisionDate;
        public string VerifiedOn;
        public string VerifiedHow;
        public bool ShutdownTestRecorded;
        public string ShutdownTestNote;

        public List<RefFile> Files = new List<RefFile>();
        public List<RefScript> Scripts = new List<RefScript>();

        public List<PackRule> ProcessRules = new List<PackRule>();
        public List<ManagedProfile> Launchers = new List<ManagedProfile>();

        public List<string> RepairTaskNotes = new List<string>();

        public string Folder;

        /// <summary>
        /// Keeps the first nine characters, so a 40-character revision hash shows as 9 characters.
        /// A null or shorter value is returned unchanged.
        /// </summary>
        public string ShortRevision {
            get {
                return SourceRevision == null || SourceRevision.Length <= 9 ? SourceRevision : SourceRevision.Substring(0, 9);
            }
        }
        public string Label {
            get {
                // For example, version 3, revision "abcdef123456" dated "D" and verified "V" gives
                // "cached reference v3 from revision abcdef123 (D), verified V".
                return "cached reference v" + Version + " from revision " + ShortRevision + " ("
                    + SourceRevisionDate + "), verified " + VerifiedOn;
            }
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive comparison against the manifest path and returns the
        /// first match, or null when none matches.
        /// </summary>
        public RefFile File(string path) {
            return Files.FirstOrDefault(f => f.Path == path);
        }

        /// <summary>
        /// Throws when manifest.json is absent. The reader maps a manifest path to
        /// folder\files\path and returns null for a missing file, which makes Build reject the
        /// pack.
        /// </summary>
        public static CleanupReference LoadFromFolder(string folder) {
            string manifestPath = Path.Combine(folder, "manifest.json");
            if (!System.IO.File.Exists(manifestPath)) throw new InvalidOperationException("No manifest.json in " + folder + ".");
            var pack = Build(Json.Parse(Hashing.NormalizeText(System.IO.File.ReadAllBytes(manifestPath))), path => {
                string fp = Path.Combine(folder, "files", path.Replace('/', '\\'));
                return System.IO.File.Exists(fp) ? System.IO.File.ReadAllBytes(fp) : null;
            });
            // Folder is set only after Build succeeds, because Build itself knows nothing of
            // folders.
            pack.Folder = folder;
            return pack;
        }

        /// <summary>
        /// The file reader is passed in, so a pack can be built from any source. Every check throws
        /// InvalidOperationException, and no partly built pack is returned.
        /// </summary>
        public static CleanupReference Build(object manifest, Func<string, byte[]> readFile) {
            var pack = new CleanupReference {
                Id = Json.Str(manifest, "id"),
                Version = (int)Json.Long(manifest, "referenceVersion", 1),
                Title = Json.Str(manifest, "title"),
                SourceRepository = Json.Str(manifest, "sourceRepository"),
                SourceRevision = Json.Str(manifest, "sourceRevision"),
                SourceRevisionDate = Json.Str(manifest, "sourceRevisionDate"),
                VerifiedOn = Json.Str(manifest, "verifiedOn"),
                VerifiedHow = Json.Str(manifest, "verifiedHow"),
                ShutdownTestRecorded = Json.Bool(Json.Get(manifest, "shutdownTest"), "recorded", false),
                ShutdownTestNote = Json.Str(Json.Get(manifest, "shutdownTest"), "note"),
            };
            // The id is mandatory because ReferenceStore finds packs and their problems by it.
            if (string.IsNullOrWhiteSpace(pack.Id)) throw new InvalidOperationException("The pack has no id.");

            foreach (var f in Json.List(manifest, "files")) {
                var rel = new RefFile {
                    Path = Json.Str(f, "path"), Role = Json.Str(f, "role", "runtime"),
                    Match = Json.Str(f, "match", "exact"), Marker = Json.Str(f, "marker"),
                    Sha256 = Json.Str(f, "sha256"),
                };
                // Rejects rooted paths and any segment that is ".." or empty, splitting on both
                // slash kinds. For example, "a/../b", "a//b" and "/a" all fail. This runs before
                // readFile, so a bad path never reaches the reader.
                if (string.IsNullOrWhiteSpace(rel.Path) || Path.IsPathRooted(rel.Path)
                        || rel.Path.Split('/', '\\').Any(part => part == ".." || part.Length == 0))
                    throw new InvalidOperationException("The pack lists a file path that is not a plain relative path: " + rel.Path);
                // The (string) casts throw InvalidCastException, not InvalidOperationException,
                // when a list element is not a string.
                foreach (var s in Json.List(f, "preambleForbidden")) rel.PreambleForbidden.Add((string)s);
                foreach (var s in Json.List(f, "preambleAllowedLines"))
                    rel.PreambleAllowed.Add(SafeRegex((string)s, RegexOptions.CultureInvariant));
                foreach (var s in Json.List(f, "requiresInWorkingCopy")) rel.Requires.Add((string)s);
                foreach (var k in Json.List(f, "knownOutdated"))
                    rel.KnownOutdated.Add(new KnownOutdated {
                        Sha256 = Json.Str(k, "sha256"), SourceRevision = Json.Str(k, "sourceRevision"),
                        Note = Json.Str(k, "note"), Repairable = Json.Bool(k, "repairable", false),
                    });
                rel.Content = readFile(rel.Path);
                if (rel.Content == null) throw new InvalidOperationException("Reference file " + rel.Path + " is missing from the pack.");
                // The hash of the pack file must equal the recorded sha256. The comparison ignores
                // case, so upper-case and lower-case hex both match.
                if (!string.Equals(Hashing.NormalizedSha256(rel.Content), rel.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Reference file " + rel.Path + " does not match its recorded hash; the pack is not trustworthy.");
                rel.Text = Hashing.NormalizeText(rel.Content);
                pack.Files.Add(rel);
            }
            foreach (var s in Json.List(manifest, "packageScripts"))
                pack.Scripts.Add(new RefScript { Name = Json.Str(s, "name"), Expected = Json.Str(s, "expected"), InsertAfter = Json.Str(s, "insertAfter") });
            // This check comes after the loop, so a manifest whose "files" list is empty or absent
            // is rejected here.
            if (pack.Files.Count == 0) throw new InvalidOperationException("The pack lists no files.");

            var process = Json.Get(manifest, "process");
            foreach (var r in Json.List(process, "rules")) {
                ProcRole role;
                // The role must parse as a ProcRole name (Enum.TryParse here is case-sensitive and
                // also accepts numeric strings) and must pass RoleRules.PackMayAssign.
                if (!Enum.TryParse(Json.Str(r, "role", ""), out role) || !RoleRules.PackMayAssign(role))
                    throw new InvalidOperationException("The pack uses a process role it may not assign: " + Json.Str(r, "role"));
                var rule = new PackRule { Name = Json.Str(r, "name"), CommandLine = Json.Str(r, "commandLine"), Role = role };
                // The Regex is built only so that an invalid pattern is rejected at load time; the
                // returned object is not kept.
                SafeRegex(rule.Name, RegexOptions.IgnoreCase);
                // CommandLine is optional and is checked only when present.
                if (rule.CommandLine != null) SafeRegex(rule.CommandLine, RegexOptions.IgnoreCase);
                pack.ProcessRules.Add(rule);
            }
            foreach (var l in Json.List(process, "launchers")) {
                DevKind kind; ProcRole lr, wr;
                // A launcher needs a kind, a launcher role, a worker role and an id, and any one
                // missing or failing to parse rejects the pack. Unlike process rules, these roles
                // are not passed through RoleRules.PackMayAssign.
                if (!Enum.TryParse(Json.Str(l, "kind", ""), out kind)
                        || !Enum.TryParse(Json.Str(l, "launcherRole", ""), out lr)
                        || !Enum.TryParse(Json.Str(l, "workerRole", ""), out wr)
                        || string.IsNullOrWhiteSpace(Json.Str(l, "id")))
                    throw new InvalidOperationException("The pack describes a launcher incompletely.");
                // Label falls back to the id, and WorkerScriptSuffix falls back to "/none". PackId
                // links each profile back to its pack.
                pack.Launchers.Add(new ManagedProfile {
                    Id = Json.Str(l, "id"), Label = Json.Str(l, "label", Json.Str(l, "id")), KindLabel = Json.Str(l, "kindLabel"),
                    Kind = kind, LauncherRole = lr, WorkerRole = wr,
                    StopEventFormat = Json.Str(l, "stopEvent"), LeaseMutexFormat = Json.Str(l, "leaseMutex"),
                    StopCommandHint = Json.Str(l, "stopCommandHint"), WorkerScriptSuffix = Json.Str(l, "workerScriptSuffix", "/none"),
                    PackId = pack.Id,
                });
            }
            foreach (var n in Json.List(manifest, "repairTaskNotes")) pack.RepairTaskNotes.Add((string)n);
            return pack;
        }

        /// <summary>
        /// Always adds CultureInvariant and a 250 ms match timeout. A null or malformed pattern
        /// raises ArgumentException (ArgumentNullException derives from it), which is rethrown as
        /// InvalidOperationException like every other pack error.
        /// </summary>
        public static Regex SafeRegex(string pattern, RegexOptions options) {
            try { return new Regex(pattern, options | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)); }
            catch (ArgumentException ex) { throw new InvalidOperationException("The pack contains an invalid pattern (" + pattern + "): " + ex.Message); }
        }
    }

    /// <summary>
    /// Holds the packs that loaded, plus folder errors keyed by pack id (or by folder name when no
    /// id could be read).
    /// </summary>
    public sealed class ReferenceStore {
        public List<CleanupReference> Packs = new List<CleanupReference>();
        // Packs whose folders are there but which could not be loaded.
        public List<KeyValuePair<string, string>> Problems = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Matching ignores case, and a null or empty id returns null without searching.
        /// </summary>
        public CleanupReference Find(string id) {
            return string.IsNullOrEmpty(id) ? null : Packs.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns the first recorded message whose key matches ignoring case, or null when that id
        /// has no problem.
        /// </summary>
        public string ProblemFor(string id) {
            foreach (var kv in Problems) if (string.Equals(kv.Key, id, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>
        /// A missing or empty directory path yields an empty store rather than an error.
        /// </summary>
        public static ReferenceStore Load(string referencesDir) {
            var store = new ReferenceStore();
            if (string.IsNullOrEmpty(referencesDir) || !Directory.Exists(referencesDir)) return store;
            // Folders are sorted by name ignoring case, so the outcome for duplicate ids does not
            // depend on the order the file system returns them in.
            foreach (var folder in Directory.GetDirectories(referencesDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)) {
                string name = Path.GetFileName(folder);
                try {
                    var pack = CleanupReference.LoadFromFolder(folder);
                    // The first folder in sorted order keeps a shared id. For example, folders "a"
                    // and "B" both declaring id "x" load "a" and put "B" under Problems.
                    if (store.Find(pack.Id) != null) throw new InvalidOperationException("Another installed pack already uses the id " + pack.Id + ".");
                    store.Packs.Add(pack);
                } catch (Exception ex) {
                    string id = name;
                    // Rereads the manifest only to key the problem by the pack's id. Any failure,
                    // such as a missing or malformed manifest, leaves the folder name as the key.
                    try { id = Json.Str(Json.Parse(Hashing.NormalizeText(File.ReadAllBytes(Path.Combine(folder, "manifest.json")))), "id", name); } catch (Exception) {}
                    store.Problems.Add(new KeyValuePair<string, string>(id, ex.Message));
                    Log.Write("Pack in " + folder + " could not be loaded: " + ex.Message);
                }
            }
            return store;
        }
    }

    /// <summary>One git worktree of a distinct repository, with who it belongs to.</summary>
    public sealed class WorktreeRef {
        public string ProjectName;   // the project whose git data the listing came from
        public string MainPath;      // the main working tree of that repository
        public string Path;          // this worktree's own folder
        public string Head;
        public string Branch;        // null when detached
        public bool Detached;
        public bool Prunable;
        public bool Locked;
        public bool IsMain;
        public string ReferenceId;

        /// <summary>
        /// A main tree shows as "&lt;project&gt; (main folder)". Otherwise the folder's name is
        /// used, unless it equals the main tree's folder name; then the parent folder's name is
        /// used. For example, main C:\src\app and worktree C:\wt\feature\app give "feature".
        /// </summary>
        public string ShortName {
            get {
                if (IsMain) return ProjectName + " (main folder)";
                string p = PathUtil.Normalize(Path) ?? Path;
                string name = System.IO.Path.GetFileName(p);
                string parent = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(p) ?? "");
                return string.Equals(name, System.IO.Path.GetFileName(MainPath ?? ""), StringComparison.OrdinalIgnoreCase) && parent.Length > 0
                    ? parent : name;
            }
        }
    }

    /// <summary>One dev-tool launcher group.</summary>
    public sealed class DevGroup {
        /// <summary>
        /// One launcher group's processes, owner, project, ports and memory totals. Roles maps a
        /// process id to the role assigned within the group.
        /// </summary>
        public DevKind Kind;
        public ProcInfo Root;
        public ProcInfo Owner;
        public OwnerKind OwnerKind;
        public string OwnerNote;
        public bool OwnerAmbiguous;
        public ManagedProfile Profile; // the pack profile
        public ProcInfo Launcher;
        public ProcInfo Worker;
        public JobEvidence Job;
        public string ProjectPath;     // normalized
        public string ProjectEvidence;
        public WorktreeRef Worktree;
        public GroupClass Class;
        public bool? LeaseRecordPresent;
        public List<ProcInfo> Members = new List<ProcInfo>();
        public Dictionary<int, ProcRole> Roles = new Dictionary<int, ProcRole>();
        public List<ProcInfo> JobMembers = new List<ProcInfo>();
        public List<string> JobForeign = new List<string>();
        public List<PortEntry> Ports = new List<PortEntry>();
        public List<string> Reasons = new List<string>();
        public long PrivateWorkingSet;
        public long WorkingSet;
        public long PrivateCommit;

        /// <summary>
        /// A group counts as managed only when a pack profile, a launcher and a worker are all set;
        /// any one missing makes it unmanaged.
        /// </summary>
        public bool Managed { get { return Profile != null && Launcher != null && Worker != null; } }

        public string KindLabel {
            get {
                // A non-blank label from the pack profile takes priority over the built-in labels.
                // Kinds without a case of their own, including Build, fall to "Build".
                if (Profile != null && !string.IsNullOrWhiteSpace(Profile.KindLabel)) return Profile.KindLabel;
                switch (Kind) {
                    case DevKind.DevServer: return "Development server";
                    case DevKind.Preview: return "Preview";
                    case DevKind.Test: return "Test run";
                    case DevKind.TypeCheck: return "Type check";
                    default: return "Build";
                }
            }
        }

        // A named work tree if there is one, else the project folder.
        public string Where {
            get {
                if (Worktree != null) return Worktree.ShortName;
                // A null ProjectPath gives the fixed text "project not established" instead of a
                // path.
                return ProjectPath == null ? "project not established" : PathUtil.Friendly(ProjectPath);
            }
        }
    }

    public sealed class HelperGroup {
        public string Label;
        public int Count;
        public long PrivateWorkingSet;
        public long WorkingSet;
    }

    /// <summary>
    /// The classified view of one process snapshot: launcher groups, helper totals, protected and
    /// unclassified processes, and processes that could not be read.
    /// </summary>
    public sealed class Landscape {
        public ProcessSnapshot Snapshot;
        public Dictionary<int, ProcRole> Roles = new Dictionary<int, ProcRole>(); // Pid -> role
        public List<DevGroup> Groups = new List<DevGroup>();
        public List<HelperGroup> Helpers = new List<HelperGroup>();
        public List<ProcInfo> Protected = new List<ProcInfo>();
        public List<ProcInfo> UnclassifiedNode = new List<ProcInfo>();
        public HashSet<int> GroupMemberPids = new HashSet<int>();
        public List<ProcInfo> Inaccessible = new List<ProcInfo>();
        public int InaccessibleCount { get { return Inaccessible.Count; } }

        /// <summary>
        /// Filters by the lower-cased image name against a fixed list of runtime, shell and
        /// package-runner executables, keeping only unreadable processes that could belong to dev
        /// tooling.
        /// </summary>
        public List<ProcInfo> InaccessibleDevLike() {
            return Inaccessible.Where(p => { string n = p.NameLower;
                return n == "node.exe" || n == "bun.exe" || n == "cmd.exe" || n == "powershell.exe" || n == "pwsh.exe" || n == "npm.exe" || n == "npx.exe"; })
                .ToList();
        }

        /// <summary>
        /// Totals only the groups' private working set; helpers and other processes are not
        /// included.
        /// </summary>
        public long DevBytes { get { return Groups.Sum(g => g.PrivateWorkingSet); } }
    }

    /// <summary>
    /// Non-mutating checks. MutexExists opens the lease mutex with SYNCHRONIZE rights only;
    /// the mutex is never acquired.
    /// </summary>
    public class LaunchRecords {
        /// <summary>
        /// Returns a tri-state answer: true when the mutex exists, false when it does not, and null
        /// when access is denied or any other error occurs. The opened handle is disposed at once,
        /// so nothing is held.
        /// </summary>
        public virtual bool? MutexExists(string name) {
            try {
                Mutex m;
                if (Mutex.TryOpenExisting(name, MutexRights.Synchronize, out m)) { m.Dispose(); return true; }
                return false;
            } catch (UnauthorizedAccessException) { return null; } catch (Exception) { return null; }
        }

        /// <summary>Signal a launcher's Stop event.</summary>
        public virtual bool SignalEvent(string name, out string error) {
            // The error text stays null on success and is set on every failure path.
            error = null;
            try {
                EventWaitHandle h;
                // Opens with Modify rights only, which is what Set needs. A missing event returns
                // false with a message instead of throwing.
                if (!EventWaitHandle.TryOpenExisting(name, EventWaitHandleRights.Modify, out h)) {
                    error = "The launcher's stop signal does not exist (it may still be starting or already stopping).";
                    return false;
                }
                // The using block disposes the handle right after Set. Any exception from opening
                // or setting is returned as the error message with false.
                using (h) h.Set();
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }
    }
}

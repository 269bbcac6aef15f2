/*
 * Keeps saved results and shutdown-test records as JSON files in one data folder. It also judges
 * kernel pool readings for growth and inspects Windows processes and job objects for task
 * shutdown. HistoryStore.Save writes an entry's content file, rereads the index through Entries,
 * trims each kind to its cap, deletes the trimmed files and rewrites the index, all under one
 * lock. KernelPoolAnalysis compares a current MemorySample with earlier ones, such as those
 * MemorySeries returns. JobInspector confirms the launcher and worker through
 * ProcessOps.SameProcess and keeps the single launcher-held job that contains the worker but not
 * the launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PCHealthCheck.Core {
    /// <summary>
    /// Saved scan results and other records in the data folder. Entries are newest-first and
    /// bounded per kind. Writes are atomic, so a crash can leave a stale index entry at worst,
    /// not a half-written file.
    /// </summary>
    public sealed class HistoryStore {
        /// <summary>
        /// Folder holding the index, the per-entry content files and the shutdown-test file; the
        /// write methods create it on demand.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// Separate caps: maxScans limits entries of kind "scan", and maxRecords limits every other
        /// kind together.
        /// </summary>
        private readonly int maxScans, maxRecords;
        /// <summary>
        /// Serializes Save, Entries and RecordShutdownTest. Save calls Entries while holding it,
        /// which works because a C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object gate = new object();

        public HistoryStore(string dir, int maxScans, int maxRecords) {
            this.dir = dir;
            // Caps below five are raised to five, so a configured 0 or 2 still keeps five entries
            // of that kind.
            this.maxScans = Math.Max(5, maxScans);
            this.maxRecords = Math.Max(5, maxRecords);
        }

        /// <summary>
        /// Index of all kept entries; each entry's content lives in its own file, named by the
        /// entry.
        /// </summary>
        private string IndexFile { get { return Path.Combine(dir, "index.json"); } }
        private string ShutdownFile { get { return Path.Combine(dir, "shutdown-tests.json"); } }

        /// <summary>
        /// Returns an empty list when the index is missing. If reading or parsing throws, the
        /// failure is logged and any entries parsed before the throw are still returned.
        /// </summary>
        public List<HistoryEntry> Entries() {
            lock (gate) {
                var list = new List<HistoryEntry>();
                try {
                    if (File.Exists(IndexFile)) {
                        foreach (var o in Json.List(Json.Parse(File.ReadAllText(IndexFile)), "entries"))
                            list.Add(HistoryEntry.FromJson(o));
                    }
                } catch (Exception ex) {
                    Log.Write("History index could not be read: " + ex.Message);
                }
                // Sorted here rather than trusted from the file, so callers always get newest
                // first.
                return list.OrderByDescending(e => e.TimeUtc).ToList();
            }
        }

        public void Save(HistoryEntry entry, Dictionary<string, object> content) {
            lock (gate) {
                Directory.CreateDirectory(dir);
                // The name joins the kind, a stamp of the entry time and the id, for example
                // "scan-", the stamp, "-", the id and ".json". It is set on the entry object, so
                // the entry carries the name into the index.
                entry.File = entry.Kind + "-" + TimeUtil.FileStamp(entry.TimeUtc) + "-" + entry.Id + ".json";
                // The content file is written before the index, so the index only gains the entry
                // after its file exists.
                AtomicFile.WriteAllText(Path.Combine(dir, entry.File), Json.Write(content, true));
                // Reread under the held lock, so the new entry is merged with what is on disk.
                var all = Entries();
                // Removing by Id first makes saving an existing id replace its index entry instead
                // of adding a second one.
                all.RemoveAll(e => e.Id == entry.Id);
                all.Insert(0, entry);
                // Re-sorted because the new entry, inserted at the front, need not be the newest
                // one.
                var ordered = all.OrderByDescending(e => e.TimeUtc).ToList();
                var kept = new List<HistoryEntry>();
                int scans = 0, records = 0;
                foreach (var e in ordered) {
                    // Each kind is counted in newest-first order, and the post-increment compares
                    // before counting. With maxScans 5, the scans at counts 0 to 4 are kept, and
                    // the sixth (5 < 5 is false) is dropped along with its file.
                    bool inCap = e.Kind == "scan" ? scans++ < maxScans : records++ < maxRecords;
                    // Trimmed files are deleted before the index is rewritten. A crash in between
                    // leaves index entries whose files are gone, and ReadContent returns null for
                    // those.
                    if (inCap) kept.Add(e);
                    else TryDelete(Path.Combine(dir, e.File ?? ""));
                }
                // Index document: a version number and the kept entries in newest-first order.
                var index = new Dictionary<string, object> {
                    { "historyVersion", 1L },
                    { "entries", kept.Select(e => (object)e.ToJson()).ToList() }
                };
                AtomicFile.WriteAllText(IndexFile, Json.Write(index, true));
            }
        }

        /// <summary>
        /// Deletion errors are swallowed, so trimming never fails a save. An entry with no file
        /// name yields the folder path itself, which File.Exists reports as false, so nothing is
        /// deleted.
        /// </summary>
        private static void TryDelete(string path) {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>Full stored result text for an entry, or null.</summary>
        public string ReadContent(HistoryEntry entry) {
            // A null file name resolves to the folder path and yields null. A missing file or any
            // exception, including one from a null entry, also yields null.
            try {
                string path = Path.Combine(dir, entry.File ?? "");
                return File.Exists(path) ? File.ReadAllText(path) : null;
            } catch (Exception) { return null; }
        }

        /// <summary>Memory/pool samples from saved scans, for trend comparison.</summary>
        public List<MemorySample> MemorySeries() {
            // Uses only non-cancelled scans whose memory sample reports physical memory, ordered
            // oldest first so they read as a time series.
            return Entries().Where(e => e.Kind == "scan" && !e.Cancelled && e.Memory != null
                && e.Memory.TotalPhysical > 0).Select(e => e.Memory).OrderBy(m => m.TakenUtc).ToList();
        }

        // --- shutdown test records ---

        public void RecordShutdownTest(ShutdownTestRecord record) {
            // Takes the same lock as Save, so the read, trim and write of the shutdown file cannot
            // interleave with another record.
            lock (gate) {
                var all = ShutdownTests();
                all.Insert(0, record);
                // The newest record is at index 0, so removing from index 50 onwards keeps the
                // latest 50. A 51st record drops one, the last in file order.
                if (all.Count > 50) all.RemoveRange(50, all.Count - 50);
                var list = new List<object>();
                foreach (var t in all) {
                    // Keys match those ShutdownTests parses, so records round-trip; times are
                    // stored as ISO text.
                    list.Add(new Dictionary<string, object> {
                        { "profileId", t.ProfileId }, { "project", t.Project },
                        { "testedUtc", TimeUtil.Iso(t.TestedUtc) }, { "appVersion", t.AppVersion },
                        { "reference", t.Reference }, { "method", t.Method }
                    });
                }
                // CreateDirectory does nothing if the folder exists; on first use it gives the
                // atomic write a folder to write into.
                Directory.CreateDirectory(dir);
                AtomicFile.WriteAllText(ShutdownFile,
                    Json.Write(new Dictionary<string, object> { { "tests", list } }, true));
            }
        }

        /// <summary>
        /// Reads without taking the lock. A missing file gives an empty list, and a read or parse
        /// error is logged and returns what was parsed so far.
        /// </summary>
        public List<ShutdownTestRecord> ShutdownTests() {
            var result = new List<ShutdownTestRecord>();
            try {
                if (!File.Exists(ShutdownFile)) return result;
                // TimeUtil.ParseIso is given DateTime.MinValue as the fallback for testedUtc.
                foreach (var o in Json.List(Json.Parse(File.ReadAllText(ShutdownFile)), "tests"))
                    result.Add(new ShutdownTestRecord {
                        ProfileId = Json.Str(o, "profileId"), Project = Json.Str(o, "project"),
                        TestedUtc = TimeUtil.ParseIso(Json.Str(o, "testedUtc"), DateTime.MinValue),
                        AppVersion = Json.Str(o, "appVersion"), Reference = Json.Str(o, "reference"),
                        Method = Json.Str(o, "method")
                    });
            } catch (Exception ex) {
                Log.Write("Shutdown test records could not be read: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Matches on profile id and, when a project is given, on PathUtil.Same against the stored
        /// project; a null project matches any. Returns the latest by TestedUtc, or null when
        /// nothing matches.
        /// </summary>
        public ShutdownTestRecord LastShutdownTest(string profileId, string project = null) {
            return ShutdownTests().Where(t => t.ProfileId == profileId
                && (project == null || PathUtil.Same(t.Project, project))).OrderByDescending(t => t.TestedUtc)
                .FirstOrDefault();
        }

        // --- imported notes ---

        public static List<ImportedNote> ImportedNotes(string file) {
            // Static and independent of the data folder: it reads whatever file path it is given.
            var result = new List<ImportedNote>();
            try {
                // A null, empty or missing path gives an empty list without logging.
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return result;
                var bytes = File.ReadAllBytes(file);
                // The raw bytes go through Hashing.NormalizeText before parsing, rather than being
                // read with File.ReadAllText.
                var doc = Json.Parse(Hashing.NormalizeText(bytes));
                // Each note keeps date, source and text as strings; none of them is validated.
                foreach (var o in Json.List(doc, "notes"))
                    result.Add(new ImportedNote { Date = Json.Str(o, "date"), Source = Json.Str(o, "source"),
                        Text = Json.Str(o, "text") });
            } catch (Exception ex) {
                Log.Write("Imported notes could not be read: " + ex.Message);
            }
            return result;
        }
    }

    /// <summary>
    /// Outcome of KernelPoolAnalysis.Analyze: a status and severity, a one-line summary, a
    /// suggested next step and evidence lines for display.
    /// </summary>
    public sealed class PoolVerdict {
        public FindingStatus Status;
        public Severity Severity;
        public string Summary;
        public string NextStep;
        /// <summary>
        /// Initialized so Analyze can append lines without a null check.
        /// </summary>
        public List<string> Evidence = new List<string>();
    }

    /// <summary>
    /// Judges kernel pool readings. A single high reading is never called a leak: a real
    /// upward trend needs several same-boot samples spread over at least
    /// <see cref="MinimumSpan"/>.
    /// </summary>
    public static class KernelPoolAnalysis {
        /// <summary>
        /// The earliest and latest same-boot readings must be at least this far apart before a
        /// trend is judged.
        /// </summary>
        public static readonly TimeSpan MinimumSpan = TimeSpan.FromMinutes(30);
        /// <summary>
        /// The current reading counts too, so two earlier same-boot samples plus the current one
        /// are enough.
        /// </summary>
        public const int MinimumSamples = 3;

        /// <summary>
        /// Applies absolute limits first and the trend second. The earlier list may include samples
        /// from other boots, which are separated out below.
        /// </summary>
        public static PoolVerdict Analyze(MemorySample now, List<MemorySample> earlier) {
            var verdict = new PoolVerdict();
            // One GiB in bytes, the unit for both limit floors.
            long gib = 1024L * 1024 * 1024;
            // The nonpaged limit is the larger of 2.5 GiB and 8 % of physical memory. With 16 GiB
            // of RAM, 8 % is 1.28 GiB, so 2.5 GiB applies; with 64 GiB, the limit is about 5.12
            // GiB.
            long nonpagedLimit = Math.Max((long)(2.5 * gib), (long)(now.TotalPhysical * 0.08));
            // The paged limit is the larger of 4 GiB and 12 %. With 16 GiB of RAM, 12 % is 1.92
            // GiB, so 4 GiB applies; with 64 GiB, the limit is about 7.68 GiB.
            long pagedLimit = Math.Max(4L * gib, (long)(now.TotalPhysical * 0.12));
            bool bigNonpaged = now.KernelNonpaged >= nonpagedLimit;
            bool bigPaged = now.KernelPaged >= pagedLimit;
            // Only same-boot samples strictly older than now count, so a sample carrying now's own
            // timestamp is not counted twice.
            var sameBoot = earlier.Where(s => s.SameBoot(now) && s.TakenUtc < now.TakenUtc)
                .OrderBy(s => s.TakenUtc).ToList();
            var series = sameBoot.ToList();
            // The series always ends with now, so it has at least one item, and span is zero when
            // there are no earlier same-boot samples.
            series.Add(now);
            var span = series[series.Count - 1].TakenUtc - series[0].TakenUtc;
            // Both conditions are needed: three samples over 29 minutes, or two over three hours,
            // are not enough.
            bool trendSufficient = series.Count >= MinimumSamples && span >= MinimumSpan;

            verdict.Evidence.Add("Nonpaged pool: " + Fmt.Bytes(now.KernelNonpaged) + " (this tool looks closer above "
                + Fmt.Bytes(nonpagedLimit) + ").");
            verdict.Evidence.Add("Paged pool: " + Fmt.Bytes(now.KernelPaged) + " (this tool looks closer above "
                + Fmt.Bytes(pagedLimit) + ").");
            verdict.Evidence.Add("Uptime at this reading: " + TimeUtil.Span(TimeSpan.FromSeconds(now.UptimeSeconds)) + ".");
            verdict.Evidence.Add("Measurements in this start-up session: " + series.Count + " over "
                + TimeUtil.Span(span) + ".");
            // Lists at most the last six readings; with ten in the series, the first four are
            // skipped.
            foreach (var s in series.Skip(Math.Max(0, series.Count - 6)))
                verdict.Evidence.Add("  " + TimeUtil.Display(s.TakenUtc) + "  nonpaged " + Fmt.Bytes(s.KernelNonpaged)
                    + ", paged " + Fmt.Bytes(s.KernelPaged) + (s.DevActivityHeavy ? "  (heavy development activity)" : ""));
            // The newest reading from another boot is shown as context only and does not affect
            // the status.
            var lastBoot = earlier.Where(s => !s.SameBoot(now) && s.TakenUtc < now.TakenUtc)
                .OrderByDescending(s => s.TakenUtc).FirstOrDefault();
            if (lastBoot != null)
                verdict.Evidence.Add("Before the most recent restart (" + TimeUtil.Display(lastBoot.TakenUtc)
                    + ", after " + TimeUtil.Span(TimeSpan.FromSeconds(lastBoot.UptimeSeconds)) + " of uptime): nonpaged "
                    + Fmt.Bytes(lastBoot.KernelNonpaged) + ", paged " + Fmt.Bytes(lastBoot.KernelPaged)
                    + ". Pools normally start small after a restart, so a lower reading now does not show that anything was fixed.");

            string trend = null;
            if (trendSufficient) {
                var np = series.Select(s => s.KernelNonpaged).ToList();
                var pg = series.Select(s => s.KernelPaged).ToList();
                // Nonpaged growth is checked first, and paged growth only when nonpaged shows
                // none, so at most one trend is reported.
                trend = Growth("Nonpaged pool", np, span) ?? Growth("Paged pool", pg, span);
            }

            // A reading above either limit takes priority over any trend, and the trend is then
            // not mentioned. When both pools are over, the summary names nonpaged.
            if (bigNonpaged || bigPaged) {
                verdict.Status = FindingStatus.Attention;
                verdict.Severity = Severity.Low;
                verdict.Summary = "The Windows kernel " + (bigNonpaged ? "nonpaged" : "paged")
                    + " pool is unusually large in this reading (" + Fmt.Bytes(bigNonpaged ? now.KernelNonpaged : now.KernelPaged)
                    + "). One high reading does not prove a leak.";
                verdict.NextStep = "Run the check again later in this session and once after a restart, then compare under "
                    + "Previous results. If it keeps growing with the same workload, a driver is the likely place to look.";
            } else if (trend != null) {
                verdict.Status = FindingStatus.Attention;
                verdict.Severity = Severity.Low;
                verdict.Summary = trend + " This is a trend worth watching, not proof of a leak.";
                verdict.NextStep = "Keep checking through the day. If it keeps rising while the workload stays similar, "
                    + "note which devices or drivers are in use and compare after a restart.";
            } else if (!trendSufficient) {
                verdict.Status = FindingStatus.Unknown;
                verdict.Severity = Severity.None;
                verdict.Summary = "Kernel pools read " + Fmt.Bytes(now.KernelNonpaged) + " nonpaged and "
                    + Fmt.Bytes(now.KernelPaged) + " paged, which is not unusual, but there are not yet enough "
                    + "measurements in this start-up session to judge a trend (" + series.Count + " so far over "
                    + TimeUtil.Span(span) + "; at least " + MinimumSamples + " over 30 minutes are needed).";
                verdict.NextStep = "Run the check a few more times over the day. Nothing needs doing now.";
            } else {
                verdict.Status = FindingStatus.Ok;
                verdict.Summary = "Kernel pools are steady in this start-up session: "
                    + Fmt.Bytes(now.KernelNonpaged) + " nonpaged and " + Fmt.Bytes(now.KernelPaged) + " paged across "
                    + series.Count + " measurements over " + TimeUtil.Span(span) + ".";
                verdict.NextStep = "Nothing needed.";
            }
            return verdict;
        }

        /// <summary>
        /// Returns a sentence only when the series rose by at least 300 MiB and by at least 25 % of
        /// its first value, with no step falling by more than 5 %; otherwise returns null.
        /// </summary>
        private static string Growth(string name, List<long> values, TimeSpan span) {
            long first = values[0], last = values[values.Count - 1];
            long rise = last - first;
            // Both floors apply. From 1 GiB, a 410 MiB rise passes, being over 300 MiB and over
            // 256 MiB. From 2 GiB, the same rise fails the 512 MiB (25 %) floor. A fall gives a
            // negative rise and returns null.
            if (rise < 300L * 1024 * 1024 || rise < first * 0.25) return null;
            // A step from 1.2 GiB to 1.1 GiB is about 8 % down, below the 95 % mark, and rejects
            // the trend even if the end value is higher.
            for (int i = 1; i < values.Count; i++)
                if (values[i] < values[i - 1] * 0.95) return null;
            return name + " grew from " + Fmt.Bytes(first) + " to " + Fmt.Bytes(last) + " across " + values.Count
                + " measurements over " + TimeUtil.Span(span) + ".";
        }
    }

    /// <summary>Result of trying to establish that a task launcher still owns the worker's job.</summary>
    public sealed class JobEvidence {
        /// <summary>
        /// Set true only when OpenOwnedJob finds exactly one qualifying job.
        /// </summary>
        public bool Verified;
        /// <summary>
        /// True only when opening the worker or the launcher failed with access denied.
        /// </summary>
        public bool AccessDenied;
        public bool KillOnClose;
        /// <summary>
        /// Comes from IsProcessInJob with no job handle, so it says whether the worker is in any
        /// job at all, owned or not.
        /// </summary>
        public bool WorkerInSomeJob;
        public int ActiveProcesses;
        /// <summary>
        /// Counts handles, not distinct jobs, and includes handles whose job does not contain the
        /// worker.
        /// </summary>
        public int JobHandlesHeldByLauncher;
        public string Reason;
        /// <summary>
        /// Filled from the owned job by ReadJob; stays empty when no job was verified.
        /// </summary>
        public List<int> ProcessIds = new List<int>();
    }

    /// <summary>
    /// Windows job-object inspection for task shutdown. The launcher must hold a Job Object
    /// handle whose job contains the recorded worker and does not contain the launcher; the
    /// kill-on-close setting and the processes of that job are read as well.
    /// </summary>
    public class JobInspector {
        /// <summary>
        /// Information-class values passed to NtQueryInformationProcess, NtQueryObject and
        /// QueryInformationJobObject below.
        /// </summary>
        private const int ProcessHandleInformation = 51;
        private const int ObjectTypeInformation = 2;
        private const int JobObjectBasicAccountingInformation = 1;
        private const int JobObjectBasicProcessIdList = 3;
        private const int JobObjectExtendedLimitInformation = 9;
        // A handle list is a header of two pointers, then entries of three pointers and four
        // 32-bit fields (40 bytes in a 64-bit process, 28 in a 32-bit one), the type index being
        // the second of those fields.
        private static readonly int HandleHeader = 2 * IntPtr.Size, HandleEntry = 3 * IntPtr.Size + 16, HandleTypeIndex = 3 * IntPtr.Size + 4;
        /// <summary>
        /// Cached type index: -1 means not yet probed and 0 means the probe failed. Both results
        /// are then kept for the life of the process.
        /// </summary>
        private static int jobTypeIndex = -1;
        /// <summary>
        /// Guards the cache so only one thread probes at a time.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>Establishes job ownership without keeping a handle to the job.</summary>
        public virtual JobEvidence Inspect(ProcIdentity launcher, ProcIdentity worker) {
            // Wraps OpenOwnedJob and disposes the job at once, so only the evidence is returned.
            JobEvidence evidence;
            var job = OpenOwnedJob(launcher, worker, out evidence);
            if (job != null) job.Dispose();
            return evidence;
        }

        /// <summary>
        /// Returns an owned duplicate of the launcher's job (the caller must dispose it), or
        /// null with <see cref="JobEvidence.Verified"/> false when ownership or identity
        /// cannot be established.
        /// </summary>
        public virtual SafeKernelHandle OpenOwnedJob(ProcIdentity launcher, ProcIdentity worker, out JobEvidence evidence) {
            // Evidence is created before any check, so every return carries a Reason.
            evidence = new JobEvidence();
            if (launcher == null || worker == null) { evidence.Reason = "Launcher or worker process is not known."; return null; }
            // Each OpenProcess error is read right after its call, since the next call would
            // overwrite the last error.
            var workerProcess = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, worker.Pid);
            int workerError = Marshal.GetLastWin32Error();
            // The launcher needs PROCESS_DUP_HANDLE for DuplicateHandle and query rights for
            // listing its handles; the worker needs only limited query.
            var launcherProcess = Native.OpenProcess(Native.PROCESS_QUERY_INFORMATION | Native.PROCESS_DUP_HANDLE, false, launcher.Pid);
            int launcherError = Marshal.GetLastWin32Error();
            // Both process handles are disposed on every return path. The returned job is a
            // separate duplicated handle and outlives them.
            using (workerProcess)
            using (launcherProcess) {
                if (workerProcess.IsInvalid || launcherProcess.IsInvalid) {
                    // Access denied is reported as such; any other failure is reported as the
                    // process possibly having exited.
                    evidence.AccessDenied = (workerProcess.IsInvalid ? workerError : launcherError) == Native.ERROR_ACCESS_DENIED;
                    evidence.Reason = "Windows did not allow opening the " + (workerProcess.IsInvalid ? "worker" : "launcher")
                        + " process (" + (evidence.AccessDenied ? "access denied" : "it may have exited") + ").";
                    return null;
                }
                // Compares creation times so that a reused PID is not mistaken for the recorded
                // process.
                if (!ProcessOps.SameProcess(workerProcess, worker) || !ProcessOps.SameProcess(launcherProcess, launcher)) {
                    evidence.Reason = "A process id now belongs to a different process than the one inspected."; return null;
                }
                // A zero job handle makes IsProcessInJob ask about any job. A failed call also
                // leaves WorkerInSomeJob false.
                using (var none = new SafeKernelHandle(IntPtr.Zero, false)) {
                    bool anyJob;
                    evidence.WorkerInSomeJob = Native.IsProcessInJob(workerProcess, none, out anyJob) && anyJob;
                }
                // Handles are filtered by the numeric type index that JobTypeIndex learns at run
                // time; zero means it could not be learned.
                int jobType = JobTypeIndex();
                if (jobType <= 0) { evidence.Reason = "Could not identify Job Object handles on this Windows version."; return null; }
                var handles = ListHandles(launcherProcess, jobType);
                if (handles == null) { evidence.Reason = "Windows did not allow listing the launcher's handles."; return null; }
                SafeKernelHandle owned = null;
                int inWorker = 0, inBoth = 0;
                // Each handle value belongs to the launcher's handle table, so it must be
                // duplicated into this process before it can be queried.
                foreach (IntPtr remote in handles) {
                    SafeKernelHandle dup;
                    // Duplications that fail are skipped without being counted.
                    if (!Native.DuplicateHandle(launcherProcess, remote, Native.GetCurrentProcess(), out dup, 0, false, Native.DUPLICATE_SAME_ACCESS))
                        continue;
                    // kept marks the one duplicate that is returned; the finally disposes every
                    // other duplicate, including on continue.
                    bool kept = false;
                    try {
                        // The type name is checked on the duplicate itself, in addition to the
                        // type-index filter of the listing.
                        if (dup.IsInvalid || !IsJobObject(dup)) continue;
                        evidence.JobHandlesHeldByLauncher++;
                        bool hasWorker;
                        if (!Native.IsProcessInJob(workerProcess, dup, out hasWorker) || !hasWorker) continue;
                        bool hasLauncher;
                        // A failed query of the launcher counts the same as the launcher being
                        // inside the job, so such a job is never chosen.
                        if (!Native.IsProcessInJob(launcherProcess, dup, out hasLauncher) || hasLauncher) { inBoth++; continue; }
                        inWorker++;
                        // Only the first matching job is kept; later matches just raise inWorker.
                        if (owned == null) { owned = dup; kept = true; }
                    } finally { if (!kept) dup.Dispose(); }
                }
                // Exactly one match is required. With two, the owner is ambiguous and nothing is
                // returned.
                if (inWorker == 1) {
                    ReadJob(owned, evidence);
                    evidence.Verified = true;
                    evidence.Reason = "The launcher holds a Job Object handle; Windows confirms the worker is inside that job and the launcher itself is not.";
                    return owned;
                }
                if (owned != null) owned.Dispose();
                // Reasons are chosen in this order: several matches, then a job that also holds
                // the launcher, then no job handles at all, then job handles without the worker.
                if (inWorker > 1) evidence.Reason = "The launcher holds " + inWorker + " Job Objects that contain the worker, so it is not clear which one owns the session.";
                else if (inBoth > 0) evidence.Reason = "The only job the launcher has a handle to also contains the launcher itself: that is an outer job (for example a sandbox), not the launcher's own.";
                else if (evidence.JobHandlesHeldByLauncher == 0) evidence.Reason = "The launcher holds no Job Object handle, so it does not own the worker's process tree.";
                else evidence.Reason = "The launcher holds " + evidence.JobHandlesHeldByLauncher + " Job Object handle(s), but none contains the worker.";
                return null;
            }
        }

        /// <summary>Reads kill-on-close and the active-process count of a job.</summary>
        public static void ReadJob(SafeKernelHandle job, JobEvidence evidence) {
            // One 256-byte buffer serves both queries. It is zeroed first, so fields that are not
            // written read as zero.
            IntPtr buf = Marshal.AllocHGlobal(256);
            try {
                for (int i = 0; i < 256; i += 8) Marshal.WriteInt64(buf, i, 0);
                int ret;
                // LimitFlags sits after two 64-bit time limits, at offset 16 of the extended limit
                // structure.
                if (Native.QueryInformationJobObject(job, JobObjectExtendedLimitInformation, buf, Native.JobExtendedLimitSize, out ret))
                    evidence.KillOnClose = (Marshal.ReadInt32(buf, 16) & Native.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) != 0;
                // ActiveProcesses sits at offset 40 of the 48-byte basic accounting structure. If
                // the query fails, it stays 0.
                if (Native.QueryInformationJobObject(job, JobObjectBasicAccountingInformation, buf, 48, out ret))
                    evidence.ActiveProcesses = Marshal.ReadInt32(buf, 40);
            } finally { Marshal.FreeHGlobal(buf); }
            // Called after the buffer is freed; ProcessIds allocates its own.
            evidence.ProcessIds = ProcessIds(job);
        }

        /// <summary>
        /// Returns the job's process ids, growing the buffer when the job has more processes than
        /// fit. Any other failure gives an empty list.
        /// </summary>
        public static List<int> ProcessIds(SafeKernelHandle job) {
            var list = new List<int>();
            int capacity = 256;
            for (int attempt = 0; attempt < 5; attempt++) {
                // The list has an 8-byte header of two counts followed by pointer-sized ids: 8 +
                // 256 × 8 = 2056 bytes in a 64-bit process.
                int bytes = 8 + capacity * IntPtr.Size;
                IntPtr buf = Marshal.AllocHGlobal(bytes);
                try {
                    // The header is zeroed so that both counts read as 0 if the query writes
                    // nothing.
                    Marshal.WriteInt64(buf, 0, 0);
                    int ret;
                    bool ok = Native.QueryInformationJobObject(job, JobObjectBasicProcessIdList, buf, bytes, out ret);
                    int assigned = Marshal.ReadInt32(buf, 0), returned = Marshal.ReadInt32(buf, 4);
                    // When more processes are assigned than fit, capacity becomes the assigned
                    // count plus 64 and the query is retried. After five attempts, the list is
                    // returned empty.
                    if (!ok && assigned > capacity) { capacity = assigned + 64; continue; }
                    // ERROR_MORE_DATA with a count that fits falls through and reads the ids that
                    // were returned.
                    if (!ok && Marshal.GetLastWin32Error() != 234 /* ERROR_MORE_DATA */) return list;
                    // Bounded by both the returned count and the capacity, so reads stay inside
                    // the buffer.
                    for (int i = 0; i < returned && i < capacity; i++)
                        list.Add((int)Marshal.ReadIntPtr(buf, 8 + i * IntPtr.Size).ToInt64());
                    return list;
                } finally { Marshal.FreeHGlobal(buf); }
            }
            return list;
        }

        /// <summary>
        /// Returns -1 when the query fails, so a failure can be told apart from a job with no
        /// active processes.
        /// </summary>
        public static int ActiveProcessCount(SafeKernelHandle job) {
            IntPtr buf = Marshal.AllocHGlobal(64);
            try {
                int ret;
                if (!Native.QueryInformationJobObject(job, JobObjectBasicAccountingInformation, buf, 48, out ret)) return -1;
                // Offset of ActiveProcesses within JOBOBJECT_BASIC_ACCOUNTING_INFORMATION.
                return Marshal.ReadInt32(buf, 40);
            } finally { Marshal.FreeHGlobal(buf); }
        }

        // --- handle enumeration ---

        private static List<IntPtr> ListHandles(SafeKernelHandle process, int wantedTypeIndex) {
            // Starts at 64 KiB and, on any of the three size statuses, grows to the larger of
            // double the size and written plus 16 KiB. With written at 200 KiB, 64 KiB grows to
            // 216 KiB rather than 128 KiB. After eight attempts the result is null.
            int size = 1 << 16;
            for (int attempt = 0; attempt < 8; attempt++) {
                IntPtr buf = Marshal.AllocHGlobal(size);
                try {
                    int written;
                    int st = Native.NtQueryInformationProcess(process, ProcessHandleInformation, buf, size, out written);
                    if (st == Native.STATUS_INFO_LENGTH_MISMATCH || st == Native.STATUS_BUFFER_TOO_SMALL || st == Native.STATUS_BUFFER_OVERFLOW) {
                        size = Math.Max(size * 2, written + (1 << 14)); continue;
                    }
                    // Any other nonzero status gives null, which the caller reports as not being
                    // allowed to list handles.
                    if (st != 0) return null;
                    // The header's first pointer-sized field is the number of entries.
                    long count = Marshal.ReadIntPtr(buf, 0).ToInt64();
                    var list = new List<IntPtr>();
                    for (long i = 0; i < count; i++) {
                        // Each iteration reads one entry; the bound check below stops the loop at
                        // the allocated size even when the reported count would run past it.
                        long offset = HandleHeader + i * HandleEntry;
                        if (offset + HandleEntry > size) break;
                        // The first field of an entry is the handle value in the listed process.
                        IntPtr handle = Marshal.ReadIntPtr(buf, (int)offset);
                        int typeIndex = Marshal.ReadInt32(buf, (int)offset + HandleTypeIndex);
                        // A wanted index of zero or less means no filter, so every handle is
                        // returned.
                        if (wantedTypeIndex <= 0 || typeIndex == wantedTypeIndex) list.Add(handle);
                    }
                    return list;
                } finally { Marshal.FreeHGlobal(buf); }
            }
            return null;
        }

        /// <summary>Index of the "Job" object type on this Windows version (cached, language independent).</summary>
        private static int JobTypeIndex() {
            // Learns the index by creating a job of its own and finding that handle in this
            // process's handle list, so the result does not depend on the language of the type
            // name.
            lock (Gate) {
                if (jobTypeIndex >= 0) return jobTypeIndex;
                // Set to 0 before probing so that a failure is cached and not retried.
                jobTypeIndex = 0;
                using (var probe = Native.CreateJobObject(IntPtr.Zero, null)) {
                    if (probe.IsInvalid) return 0;
                    IntPtr self = Native.GetCurrentProcess();
                    int size = 1 << 16;
                    for (int attempt = 0; attempt < 8; attempt++) {
                        IntPtr buf = Marshal.AllocHGlobal(size);
                        try {
                            int written;
                            int st = Native.NtQueryInformationProcess(self, ProcessHandleInformation, buf, size, out written);
                            if (st == Native.STATUS_INFO_LENGTH_MISMATCH || st == Native.STATUS_BUFFER_TOO_SMALL || st == Native.STATUS_BUFFER_OVERFLOW) {
                                size = Math.Max(size * 2, written + (1 << 14)); continue;
                            }
                            if (st != 0) return 0;
                            long count = Marshal.ReadIntPtr(buf, 0).ToInt64();
                            // The probe's handle value identifies its entry in the list.
                            IntPtr wanted = probe.DangerousGetHandle();
                            for (long i = 0; i < count; i++) {
                                int off = (int)(HandleHeader + i * HandleEntry);
                                if (off + HandleEntry > size) break;
                                if (Marshal.ReadIntPtr(buf, off) == wanted) {
                                    jobTypeIndex = Marshal.ReadInt32(buf, off + HandleTypeIndex);
                                    return jobTypeIndex;
                                }
                            }
                            // If the probe is not found, the cached value stays at 0.
                            return 0;
                        } finally { Marshal.FreeHGlobal(buf); }
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Reads the object type name through NtQueryObject. Returns false on any query failure,
        /// including a result too large for the 1 KiB buffer.
        /// </summary>
        private static bool IsJobObject(SafeKernelHandle handle) {
            IntPtr buf = Marshal.AllocHGlobal(1024);
            try {
                int ignore;
                if (Native.NtQueryObject(handle, ObjectTypeInformation, buf, 1024, out ignore) != 0) return false;
                // The result starts with a counted string whose Length is in bytes, not
                // characters.
                ushort nameLength = (ushort)Marshal.ReadInt16(buf, 0);
                IntPtr namePtr = Marshal.ReadIntPtr(buf, IntPtr.Size); // Buffer follows Length (+Maximum)
                if (namePtr == IntPtr.Zero || nameLength <= 0) return false;
                // Halving the byte length gives characters: "Job" is 6 bytes, or 3 characters. The
                // comparison is exact and case-sensitive.
                return Marshal.PtrToStringUni(namePtr, nameLength / 2) == "Job";
            } finally { Marshal.FreeHGlobal(buf); }
        }
    }

    /// <summary>
    /// Process handling for shutdown: open by PID, prove it is still the same process, watch,
    /// and terminate the tree. Abstract enough to be replaced by a test double.
    /// </summary>
    public class ProcessOps {
        /// <summary>
        /// SYNCHRONIZE lets HasExited wait on the handle, and limited query lets SameProcess read
        /// process times; terminate adds the right to end the process.
        /// </summary>
        public const uint ControlAccess = Native.PROCESS_TERMINATE |
                                          Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.SYNCHRONIZE;
        /// <summary>
        /// The same as ControlAccess but without terminate, for handles that only observe.
        /// </summary>
        public const uint WatchAccess = Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.SYNCHRONIZE;

        /// <summary>True when the handle is still this exact process (creation time matches).</summary>
        public static bool SameProcess(SafeKernelHandle handle, ProcIdentity expected) {
            // Returns false when times cannot be read. A recorded creation time of 0 never
            // matches, so an identity without one is never accepted.
            long created, exited, kernel, user;
            if (!Native.GetProcessTimes(handle, out created, out exited, out kernel, out user)) return false;
            return expected.CreateFileTime != 0 && created == expected.CreateFileTime;
        }

        /// <summary>Open with control rights and verify identity; null with a reason on failure.</summary>
        public virtual SafeKernelHandle OpenVerified(ProcIdentity id, uint access, out string error) {
            // On success the caller owns and must dispose the handle. On failure it is disposed
            // here, and error explains why.
            error = null;
            SafeKernelHandle h = Native.OpenProcess(access, false, id.Pid);
            if (h.IsInvalid) {
                // Read before Dispose, which could change the last error.
                int e = Marshal.GetLastWin32Error();
                h.Dispose();
                // An invalid parameter is what OpenProcess reports for a PID that no longer
                // exists.
                if (e == Native.ERROR_INVALID_PARAMETER) error = id.Name + " PID " + id.Pid + " is no longer running.";
                else if (e == Native.ERROR_ACCESS_DENIED) error = "Windows denied access to " + id.Name + " PID " + id.Pid + ".";
                else error = "Could not open " + id.Name + " PID " + id.Pid + " (Windows error " + e + ").";
                return null;
            }
            if (!SameProcess(h, id)) {
                h.Dispose();
                error = "PID " + id.Pid + " now belongs to a different process than the " + id.Name
                    + " that was inspected (process id reused).";
                return null;
            }
            return h;
        }

        /// <summary>
        /// A zero timeout polls without blocking; a timeout and a failed wait both read as not
        /// exited.
        /// </summary>
        public virtual bool HasExited(SafeKernelHandle h) {
            return Native.WaitForSingleObject(h, 0) == Native.WAIT_OBJECT_0;
        }

        /// <summary>
        /// Ends the process with exit code 1, and also reports success when the process had already
        /// exited.
        /// </summary>
        public virtual bool Terminate(SafeKernelHandle h, out string error) {
            error = null;
            if (Native.TerminateProcess(h, 1)) return true;
            // The error text is captured before HasExited, whose wait call could replace the last
            // error.
            string last = Native.LastErrorText();
            if (HasExited(h)) return true; // it was already gone
            error = last;
            return false;
        }

        /// <summary>
        /// Ends every process in the job with exit code 1. Unlike Terminate, it does not check
        /// whether the processes are already gone.
        /// </summary>
        public virtual bool TerminateJob(SafeKernelHandle job, out string error) {
            error = null;
            if (Native.TerminateJobObject(job, 1)) return true;
            error = Native.LastErrorText();
            return false;
        }

        /// <summary>
        /// A new job owned by this process, used to contain the worker and its children.
        /// Null when Windows will not create one.
        /// </summary>
        public virtual SafeKernelHandle CreateContainmentJob() {
            // Creates an unnamed job with default security.
            SafeKernelHandle h = Native.CreateJobObject(IntPtr.Zero, null);
            if (h.IsInvalid) { h.Dispose(); return null; }
            return h;
        }

        /// <summary>
        /// Returns the API result unchanged; the caller decides what a failure means.
        /// </summary>
        public virtual bool AssignToJob(SafeKernelHandle job, SafeKernelHandle process) {
            return Native.AssignProcessToJobObject(job, process);
        }

        /// <summary>
        /// Polls every 50 ms until all handles have exited, the time runs out or the token is
        /// cancelled.
        /// </summary>
        public virtual bool WaitAllExited(IList<SafeKernelHandle> handles, int milliseconds,
                                          System.Threading.CancellationToken token) {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true) {
                bool all = true;
                // Stops at the first handle still running; an empty list counts as all exited.
                foreach (var h in handles) if (!HasExited(h)) { all = false; break; }
                if (all) return true;
                // Checked after the exit test, so a fully exited set returns true even with a zero
                // timeout. Cancellation returns false rather than throwing.
                if (sw.ElapsedMilliseconds >= milliseconds || token.IsCancellationRequested) return false;
                // The sleep can overshoot the timeout by up to one interval.
                System.Threading.Thread.Sleep(50);
            }
        }
    }
}

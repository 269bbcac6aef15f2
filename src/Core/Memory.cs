/*
 * Takes and summarises readings of the system memory counters. MemoryProbe turns
 * GetPerformanceInfo page counts into byte totals and dates the last boot from GetTickCount64.
 * MemoryObservation repeats those readings, two seconds apart, until the requested time would be
 * passed or the token is cancelled. It adds development activity from DevLandscape to the first
 * and last reading and writes a headline and one line per reading into an ObservationResult.
 * Separately, MemoryConsumers folds a process landscape into labelled groups in which each process
 * is counted once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PCHealthCheck.Core
{
    /// <summary>One reading of Windows' memory counters, in bytes.</summary>
    public sealed class MemorySample
    {
        public DateTime TakenUtc;
        public long TotalPhysical;
        public long AvailablePhysical;
        public long CommitTotal;
        public long CommitLimit;
        public long CommitPeak;
        public long SystemCache;
        public long KernelPaged;
        public long KernelNonpaged;
        public long ProcessCount;
        public long ThreadCount;
        public long HandleCount;
        public long UptimeSeconds;
        /// <summary>The taken time less the uptime.</summary>
        public DateTime BootUtc;
        /// <summary>
        /// Development activity is filled only on chosen samples; it stays 0 and false on all
        /// others, and on a sample read back from JSON without these keys.
        /// </summary>
        public long DevActivityBytes;
        public bool DevActivityHeavy;

        public void SetDevActivity(long bytes)
        {
            DevActivityBytes = bytes;
            // The threshold is 2 GiB, 2 × 1024³ = 2,147,483,648 bytes; the 2L literal keeps the
            // product in long arithmetic rather than overflowing int.
            DevActivityHeavy = bytes >= 2L * 1024 * 1024 * 1024;
        }

        /// <summary>
        /// Both fractions return 0 rather than dividing by zero; for example, 12 GiB committed
        /// against a 16 GiB limit gives 0.75.
        /// </summary>
        public double CommitFraction { get { return CommitLimit == 0 ? 0 : (double)CommitTotal / CommitLimit; } }
        public double AvailableFraction { get { return TotalPhysical == 0 ? 0 : (double)AvailablePhysical / TotalPhysical; } }

        /// <summary>
        /// Both boot times come from an uptime reading taken a moment apart from the clock, so they
        /// are the same start-up when they lie within a minute of each other.
        /// </summary>
        public bool SameBoot(MemorySample other)
        {
            // A sample taken hours later whose boot time is 3 seconds off still counts as the same
            // boot; a null other never does.
            return other != null && Math.Abs((BootUtc - other.BootUtc).TotalSeconds) < 60;
        }

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "takenUtc", TimeUtil.Iso(TakenUtc) }, { "totalPhysical", TotalPhysical }, { "availablePhysical", AvailablePhysical },
                { "commitTotal", CommitTotal }, { "commitLimit", CommitLimit }, { "commitPeak", CommitPeak },
                { "systemCache", SystemCache }, { "kernelPaged", KernelPaged }, { "kernelNonpaged", KernelNonpaged },
                { "processCount", ProcessCount }, { "threadCount", ThreadCount }, { "handleCount", HandleCount },
                { "uptimeSeconds", UptimeSeconds }, { "bootUtc", TimeUtil.Iso(BootUtc) },
                { "devActivityBytes", DevActivityBytes }, { "devActivityHeavy", DevActivityHeavy }
            };
        }

        public static MemorySample FromJson(object o)
        {
            // Anything that is not a parsed object gives null; within an object, missing or
            // mistyped fields fall back to 0, false or DateTime.MinValue.
            if (Json.Obj(o) == null) return null;
            return new MemorySample
            {
                TakenUtc = TimeUtil.ParseIso(Json.Str(o, "takenUtc"), DateTime.MinValue),
                TotalPhysical = Json.Long(o, "totalPhysical"), AvailablePhysical = Json.Long(o, "availablePhysical"),
                CommitTotal = Json.Long(o, "commitTotal"), CommitLimit = Json.Long(o, "commitLimit"), CommitPeak = Json.Long(o, "commitPeak"),
                SystemCache = Json.Long(o, "systemCache"), KernelPaged = Json.Long(o, "kernelPaged"), KernelNonpaged = Json.Long(o, "kernelNonpaged"),
                ProcessCount = Json.Long(o, "processCount"), ThreadCount = Json.Long(o, "threadCount"), HandleCount = Json.Long(o, "handleCount"),
                UptimeSeconds = Json.Long(o, "uptimeSeconds"), BootUtc = TimeUtil.ParseIso(Json.Str(o, "bootUtc"), DateTime.MinValue),
                DevActivityBytes = Json.Long(o, "devActivityBytes"), DevActivityHeavy = Json.Bool(o, "devActivityHeavy")
            };
        }
    }

    /// <summary>Reads the memory counters (GetPerformanceInfo) and the uptime (GetTickCount64).</summary>
    public class MemoryProbe
    {
        /// <summary>
        /// Being virtual, it can be overridden to supply readings without calling Windows.
        /// </summary>
        public virtual MemorySample Read()
        {
            Native.PERFORMANCE_INFORMATION info;
            uint size = (uint)Marshal.SizeOf(typeof(Native.PERFORMANCE_INFORMATION));
            if (!Native.GetPerformanceInfo(out info, size))
                throw new InvalidOperationException("Windows did not return its memory counters: " + Native.LastErrorText());
            // BootUtc below is the clock reading less the uptime, so two readings of one boot can
            // differ by the gap between these two calls.
            long uptimeMs = (long)Native.GetTickCount64();
            DateTime now = DateTime.UtcNow;
            long page = (long)info.PageSize.ToUInt64();
            // The counters arrive as page counts; with 4,096-byte pages, 4,194,304 pages become
            // 17,179,869,184 bytes, or 16 GiB. The process, thread and handle counts are copied
            // unscaled.
            Func<UIntPtr, long> bytes = pages => (long)pages.ToUInt64() * page;
            return new MemorySample
            {
                TakenUtc = now,
                TotalPhysical = bytes(info.PhysicalTotal),
                AvailablePhysical = bytes(info.PhysicalAvailable),
                CommitTotal = bytes(info.CommitTotal),
                CommitLimit = bytes(info.CommitLimit),
                CommitPeak = bytes(info.CommitPeak),
                SystemCache = bytes(info.SystemCache),
                KernelPaged = bytes(info.KernelPaged),
                KernelNonpaged = bytes(info.KernelNonpaged),
                ProcessCount = info.ProcessCount,
                ThreadCount = info.ThreadCount,
                HandleCount = info.HandleCount,
                UptimeSeconds = uptimeMs / 1000,
                BootUtc = now.AddMilliseconds(-uptimeMs)
            };
        }
    }

    /// <summary>The readings of one memory observation and what they show.</summary>
    public sealed class ObservationResult
    {
        public string Headline;
        public List<string> Lines = new List<string>();
        public List<MemorySample> Samples = new List<MemorySample>();
        public DateTime StartedUtc;
        public DateTime EndedUtc;
        public bool Cancelled;

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "kind", "observation" }, { "startedUtc", TimeUtil.Iso(StartedUtc) }, { "endedUtc", TimeUtil.Iso(EndedUtc) },
                { "cancelled", Cancelled }, { "headline", Headline },
                { "summary", new List<object>(Lines) },
                { "samples", Samples.Select(s => (object)s.ToJson()).ToList() }
            };
        }
    }

    /// <summary>
    /// A short, read-only series of memory readings, every 2 seconds until the chosen time has
    /// passed. The first and last readings also carry the development activity at that moment.
    /// </summary>
    public sealed class MemoryObservation
    {
        /// <summary>
        /// The three collaborators are public fields, so a caller can replace them before Run, for
        /// example with a MemoryProbe subclass.
        /// </summary>
        public RoleRules Rules = RoleRules.Default();
        public MemoryProbe Probe = new MemoryProbe();
        public ProcessReader Reader = new ProcessReader();

        /// <summary>
        /// At least one reading is always taken, even when seconds is 0, so Describe always has a
        /// first and a last sample. An exception from Probe.Read is not caught and leaves Run.
        /// </summary>
        public ObservationResult Run(int seconds, IProgress<MemorySample> progress, CancellationToken token)
        {
            var r = new ObservationResult { StartedUtc = DateTime.UtcNow };
            while (true)
            {
                MemorySample s = Probe.Read();
                // Inside the loop only the first sample gets development activity; the last one
                // gets it after the loop.
                if (r.Samples.Count == 0) AddDevActivity(s);
                r.Samples.Add(s);
                if (progress != null) progress.Report(s);
                // Another reading is taken only when it still falls within the chosen time.
                if ((DateTime.UtcNow - r.StartedUtc).TotalSeconds + 2 > seconds) break;
                // With seconds = 10, a reading at 3 s gives 3 + 2 = 5, so the loop waits here; a
                // reading at 9 s gives 11 > 10, and the loop has already stopped. The wait returns
                // true as soon as the token is cancelled, which marks the result cancelled.
                if (token.WaitHandle.WaitOne(2000)) { r.Cancelled = true; break; }
            }
            // With a single reading, first and last are the same sample and already carry the
            // activity, so it is not read twice.
            if (r.Samples.Count > 1) AddDevActivity(r.Samples[r.Samples.Count - 1]);
            r.EndedUtc = DateTime.UtcNow;
            Describe(r);
            return r;
        }

        void AddDevActivity(MemorySample s)
        {
            try
            {
                // Analyze gets a fresh process snapshot with the other arguments null; a failure
                // is logged and leaves the sample's activity at 0.
                s.SetDevActivity(DevLandscape.Analyze(Reader.Take(), null, null, Rules, null, null).DevBytes);
            }
            catch (Exception ex) { Log.Write("Development activity could not be read during the observation: " + ex.Message); }
        }

        static void Describe(ObservationResult r)
        {
            // Samples is never empty here, because Run adds a reading before it can leave the
            // loop.
            MemorySample first = r.Samples[0], last = r.Samples[r.Samples.Count - 1];
            string span = TimeUtil.Span(last.TakenUtc - first.TakenUtc);
            r.Headline = (r.Cancelled ? "Observation cancelled after " : "Memory observed for ") + span + " (" + Fmt.Plural(r.Samples.Count, "reading") + "): available memory went from "
                + Fmt.Gb(first.AvailablePhysical) + " to " + Fmt.Gb(last.AvailablePhysical) + ", committed from " + Fmt.Gb(first.CommitTotal) + " to " + Fmt.Gb(last.CommitTotal) + ".";
            foreach (MemorySample s in r.Samples)
                r.Lines.Add(TimeUtil.Display(s.TakenUtc) + "  available " + Fmt.Gb(s.AvailablePhysical) + ", committed " + Fmt.Gb(s.CommitTotal)
                    + " of " + Fmt.Gb(s.CommitLimit) + ", nonpaged " + Fmt.Bytes(s.KernelNonpaged) + ", paged " + Fmt.Bytes(s.KernelPaged));
            r.Lines.Add("");
            r.Lines.Add("First versus last: available " + Change(first.AvailablePhysical, last.AvailablePhysical) + ", committed " + Change(first.CommitTotal, last.CommitTotal)
                + ", nonpaged pool " + Change(first.KernelNonpaged, last.KernelNonpaged) + ", paged pool " + Change(first.KernelPaged, last.KernelPaged) + ".");
            r.Lines.Add("Development/test activity: about " + Fmt.Bytes(first.DevActivityBytes) + " at the start and " + Fmt.Bytes(last.DevActivityBytes) + " at the end.");
            // OrderBy is stable, so when several readings share the lowest available value, the
            // earliest is reported; the same holds for the highest commit.
            MemorySample low = r.Samples.OrderBy(s => s.AvailablePhysical).First();
            MemorySample high = r.Samples.OrderByDescending(s => s.CommitTotal).First();
            r.Lines.Add("Lowest available: " + Fmt.Gb(low.AvailablePhysical) + " at " + TimeUtil.Display(low.TakenUtc)
                + "; highest committed: " + Fmt.Gb(high.CommitTotal) + " at " + TimeUtil.Display(high.TakenUtc) + ".");
        }

        static string Change(long from, long to)
        {
            // The sign comes from the comparison and the size from the absolute difference, so 8
            // GiB to 6 GiB shows a minus with a 2 GiB change; equal values show a plus.
            return Fmt.Bytes(from) + " -> " + Fmt.Bytes(to) + " (" + (to >= from ? "+" : "-") + Fmt.Bytes(Math.Abs(to - from)) + ")";
        }
    }

    public sealed class ConsumerGroup
    {
        public string Label;
        public int Count;
        public long PrivateWorkingSet;
        public long WorkingSet;
        public long PrivateCommit;
    }

    /// <summary>Every process counted once, in recognisable families.</summary>
    public static class MemoryConsumers
    {
        /// <summary>
        /// Browser processes are matched by executable name, ignoring case, and pooled under one
        /// Browsers label.
        /// </summary>
        static readonly HashSet<string> Browsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chrome.exe", "chromium.exe", "msedge.exe", "msedgewebview2.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe"
        };

        public static List<ConsumerGroup> Group(Landscape land)
        {
            var groups = new Dictionary<string, ConsumerGroup>();
            // Holds the pids already placed; counted.Add returns false for a repeat, which is how
            // each process lands in exactly one group.
            var counted = new HashSet<int>();
            // Members of development groups are taken first, each under its group's kind and
            // location, so the walk over the whole snapshot below skips them.
            foreach (DevGroup g in land.Groups)
                foreach (ProcInfo m in g.Members)
                    if (counted.Add(m.Pid)) Add(groups, g.KindLabel + " in " + g.Where, m);
            ProcessSnapshot snap = land.Snapshot;
            foreach (ProcInfo p in snap.All)
            {
                if (!counted.Add(p.Pid)) continue;
                ProcRole role;
                land.Roles.TryGetValue(p.Pid, out role);
                string label;
                // The label is chosen in this order: the process's own helper role, then a helper
                // ancestor, then the browser family, and finally the process name.
                if (RoleRules.IsHelper(role)) label = RoleRules.HelperLabel(role);
                else
                {
                    // Ancestors are looked up only for processes in the current session with a pid
                    // above 4; others get no helper role from their ancestry.
                    ProcRole helper = p.SessionId == snap.CurrentSessionId && p.Pid > 4 ? DevLandscape.HelperAncestor(p, snap, land) : ProcRole.None;
                    label = helper != ProcRole.None ? RoleRules.HelperLabel(helper)
                        : Browsers.Contains(p.Name ?? "") ? "Browsers" : p.Name;
                }
                Add(groups, label, p);
            }
            // Groups are returned with the largest private working set first.
            return groups.Values.OrderByDescending(g => g.PrivateWorkingSet).ToList();
        }

        static void Add(Dictionary<string, ConsumerGroup> groups, string label, ProcInfo p)
        {
            ConsumerGroup g;
            // The first process with a label creates its group; later ones add their count and
            // sizes to it.
            if (!groups.TryGetValue(label, out g)) groups[label] = g = new ConsumerGroup { Label = label };
            g.Count++;
            g.PrivateWorkingSet += p.PrivateWorkingSet;
            g.WorkingSet += p.WorkingSet;
            g.PrivateCommit += p.PrivateCommit;
        }
    }
}

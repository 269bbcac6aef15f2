/*
 * Produces the two memory findings from one shared memory sample. MemoryShared.Sample reads the
 * probe once, tags the sample with the landscape's development bytes and caches it on the context.
 * Whichever check runs first pays for the read, and both judge the same moment.
 * PhysicalMemoryCheck weighs commit pressure ahead of physical headroom and lists recent history.
 * KernelPoolCheck passes the sample and the stored series to KernelPoolAnalysis and copies the
 * verdict into a finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCHealthCheck.Core
{
    internal static class MemoryShared
    {
        /// <summary>
        /// Returns the cached sample when one exists; otherwise it reads, annotates and caches a
        /// new one. A failure while getting development bytes is swallowed, so the memory checks
        /// still run, just without SetDevActivity applied.
        /// </summary>
        public static MemorySample Sample(ScanContext ctx)
        {
            if (ctx.Memory != null) return ctx.Memory;
            MemorySample s = ctx.Probe.Read();
            try
            {
                s.SetDevActivity(ctx.Landscape.DevBytes);
            }
            catch (Exception) { }
            // Cached after annotation, so later callers receive the same annotated object.
            ctx.Memory = s;
            return s;
        }

        /// <summary>
        /// Describes development activity in one sentence, naming up to four groups with the
        /// largest private working set. Any exception gives a fallback sentence, so the landscape
        /// can never break a memory summary.
        /// </summary>
        public static string DevNote(ScanContext ctx, MemorySample s)
        {
            try
            {
                Landscape land = ctx.Landscape;
                if (land.Groups.Count == 0) return "No development or test activity was running at the time.";
                // Heaviness comes from the sample's own flag, not from the listed groups.
                return (s.DevActivityHeavy ? "Substantial" : "Some") + " development/test activity was running: " +
                       string.Join("; ", land.Groups.OrderByDescending(g => g.PrivateWorkingSet).Take(4)
                           .Select(g => g.KindLabel + " in " + g.Where + " about " + Fmt.Bytes(g.PrivateWorkingSet))) + ".";
            }
            catch (Exception) { return "Development activity could not be determined."; }
        }
    }

    /// <summary>
    /// Physical memory headroom from Windows' own counters. Committed memory and physical memory are different things
    /// and are judged separately.
    /// </summary>
    public sealed class PhysicalMemoryCheck : ICheck
    {
        public string Id { get { return "memory.physical"; } }
        public string Version { get { return "1"; } }
        public string Title { get { return "Memory in use"; } }
        public string Section { get { return "Memory"; } }

        public string Detection
        {
            get
            {
                return "Windows' own counters are read (GetPerformanceInfo): physical memory total and available, and committed memory " +
                       "against the commit limit. These are two different things and are reported separately. " +
                       "Nothing is trimmed, emptied or tuned.";
            }
        }

        public string[] SupportedRepairs { get { return new string[0]; } }

        public void Run(ScanContext ctx, List<Finding> findings)
        {
            MemorySample s = MemoryShared.Sample(ctx);
            const long gib = 1024L * 1024 * 1024;
            // Low means below the larger of 2.5 GiB and 8% of total RAM. With 16 GiB, 8% is about
            // 1.28 GiB, so the 2.5 GiB floor applies. With 64 GiB, 8% is about 5.12 GiB, and that
            // larger figure applies.
            bool physLow = s.AvailablePhysical < Math.Max((long)(2.5 * gib), (long)(s.TotalPhysical * 0.08));
            // At 90% or more of the limit, for example 29 of 32 GiB (about 0.906), commit pressure
            // outranks low physical memory in the branch order below.
            bool commitTight = s.CommitFraction >= 0.90;
            string devNote = MemoryShared.DevNote(ctx, s);

            Finding f;
            if (commitTight)
            {
                f = ctx.New(this, "physical", "Committed memory is close to its limit", FindingStatus.Attention, Severity.Medium);
                f.Summary = Fmt.Gb(s.CommitTotal) + " of the " + Fmt.Gb(s.CommitLimit) + " commit limit is in use (" + Fmt.Pct(s.CommitFraction) +
                            "). Programs may fail to start or to get more memory if it reaches the limit. " + devNote;
                f.NextStep = "Close work you have finished (a finished preview, a second test run) and check again. See \"Largest memory users\" for what is using it.";
            }
            else if (physLow)
            {
                f = ctx.New(this, "physical", "Little physical memory is available right now", FindingStatus.Attention, Severity.Low);
                f.Summary = Fmt.Gb(s.AvailablePhysical) + " of " + Fmt.Gb(s.TotalPhysical) + " is available (" + Fmt.Pct(s.AvailableFraction) + "). " +
                            devNote + (s.DevActivityHeavy ? " That activity explains part of it; a single low reading while it runs is expected." : "");
                // During heavy development activity a single low reading is treated as expected,
                // so the advice is to check again afterwards.
                f.NextStep = s.DevActivityHeavy
                    ? "Check again once the current development or test work has finished. If memory stays low afterwards, look at \"Largest memory users\"."
                    : "Look at \"Largest memory users\" below, and run the short memory observation to see what is changing.";
            }
            else
            {
                f = ctx.New(this, "physical", "Memory headroom is fine right now", FindingStatus.Ok, Severity.None);
                f.Summary = Fmt.Gb(s.AvailablePhysical) + " of " + Fmt.Gb(s.TotalPhysical) + " physical memory is available, " +
                            "and committed memory is at " + Fmt.Pct(s.CommitFraction) + " of its limit. " + devNote;
                f.NextStep = "Nothing needed.";
            }
            f.MeasuredAtUtc = s.TakenUtc;
            f.Evidence.Add("Physical memory - total: " + Fmt.Gb(s.TotalPhysical) + ", available: " + Fmt.Gb(s.AvailablePhysical) + " (" + Fmt.Pct(s.AvailableFraction) + ").");
            f.Evidence.Add("Committed memory: " + Fmt.Gb(s.CommitTotal) + ". This is memory promised to programs; it can live in RAM or in the page file.");
            f.Evidence.Add("Commit limit: " + Fmt.Gb(s.CommitLimit) + " (RAM plus page file). Peak commit since start-up: " + Fmt.Gb(s.CommitPeak) + ".");
            f.Evidence.Add("File cache (standby and in-use): " + Fmt.Gb(s.SystemCache) + ". Windows gives this back when programs need it; it is not a problem and is not cleared by this tool.");
            f.Evidence.Add("Processes: " + s.ProcessCount + ", threads: " + Fmt.N(s.ThreadCount) + ", handles: " + Fmt.N(s.HandleCount) + ".");
            f.Evidence.Add("Development/test activity at this moment: about " + Fmt.Bytes(s.DevActivityBytes) + " private working set.");
            List<MemorySample> series = ctx.History != null ? ctx.History.MemorySeries() : new List<MemorySample>();
            if (series.Count > 0)
            {
                f.Evidence.Add("Earlier measurements by this tool (newest last):");
                // Shows at most the last five stored samples; Math.Max keeps the skip count at
                // zero when fewer exist. Samples from another boot are marked as coming from
                // before a restart.
                foreach (MemorySample m in series.Skip(Math.Max(0, series.Count - 5)))
                    f.Evidence.Add("  " + TimeUtil.Display(m.TakenUtc) + "  available " + Fmt.Gb(m.AvailablePhysical) + ", committed " + Fmt.Gb(m.CommitTotal) +
                                   (m.DevActivityHeavy ? "  (heavy development activity)" : "") + (m.SameBoot(s) ? "" : "  [before a restart]"));
            }
            f.Data["memory"] = s.ToJson();
            findings.Add(f);
        }
    }

    /// <summary>Kernel pool sizes compared with earlier measurements by this tool.</summary>
    public sealed class KernelPoolCheck : ICheck
    {
        public string Id { get { return "memory.kernel-pools"; } }
        public string Version { get { return "1"; } }
        public string Title { get { return "Windows kernel memory pools"; } }
        public string Section { get { return "Memory"; } }

        public string Detection
        {
            get
            {
                return "The paged and nonpaged kernel pool sizes are read and compared with this tool's earlier measurements from the same " +
                       "start-up session and from before the last restart. A trend needs at least three measurements over 30 minutes.";
            }
        }

        public string[] SupportedRepairs { get { return new string[0]; } }

        public void Run(ScanContext ctx, List<Finding> findings)
        {
            MemorySample s = MemoryShared.Sample(ctx);
            List<MemorySample> series = ctx.History != null ? ctx.History.MemorySeries() : new List<MemorySample>();
            // The verdict supplies status, severity, summary, next step and evidence. The title
            // follows the status, and anything other than Ok or Attention is worded as too few
            // measurements.
            PoolVerdict v = KernelPoolAnalysis.Analyze(s, series);
            string title = v.Status == FindingStatus.Ok ? "Kernel memory pools are steady"
                         : v.Status == FindingStatus.Attention ? "Kernel memory pools deserve a closer look"
                         : "Kernel memory pools: not enough measurements yet to judge a trend";
            Finding f = ctx.New(this, "pools", title, v.Status, v.Severity);
            f.MeasuredAtUtc = s.TakenUtc;
            f.Summary = v.Summary;
            f.NextStep = v.NextStep;
            f.Evidence.AddRange(v.Evidence);
            f.Evidence.Add("No specific driver is named here: this tool measures pool totals only and cannot tell which driver uses them.");
            findings.Add(f);
        }
    }
}

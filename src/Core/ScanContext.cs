using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PCHealthCheck.Core
{
    // Everything a detector needs, gathered once per scan so the evidence the
    // user is shown is taken from a single moment and the checks stay
    // independent of one another.
    public sealed class ScanContext
    {
        public Settings Settings;
        public AppPaths Paths;

        // Cooperative cancellation. A token bound on the current thread takes
        // precedence over the default token.
        CancellationToken defaultToken;
        /// <summary>
        /// The token is per thread, so a worker can bind its own cancellation without affecting
        /// checks running on other threads.
        /// </summary>
        readonly ThreadLocal<CancellationToken?> boundToken = new ThreadLocal<CancellationToken?>();
        public CancellationToken Token
        {
            get { return boundToken.Value ?? defaultToken; }
            set { defaultToken = value; }
        }
        public void BindToken(CancellationToken token) { boundToken.Value = token; }

        public ProcessReader Reader = new ProcessReader();
        public PortReader PortReader = new PortReader();
        public JobInspector Inspector = new JobInspector();
        public LaunchRecords Records = new LaunchRecords();
        public RoleRules Rules = RoleRules.Default();
        public ReferenceStore References = new ReferenceStore();
        public GitClient Git;
        public HistoryStore History;
        public MemoryProbe Probe = new MemoryProbe();
        public WorktreeRepair Repair;

        // The lazy fields below are guarded by one lock so concurrent readers
        // share a single result.
        readonly object gate = new object();

        public List<WorktreeRef> Worktrees = new List<WorktreeRef>();
        public List<WorktreeReport> WorktreeReports = new List<WorktreeReport>();

        public WorktreeReport ReportFor(WorktreeRef wt)
        {
            if (wt == null) return null;
            return WorktreeReports.FirstOrDefault(delegate(WorktreeReport r) { return PathUtil.Same(r.Wt.Path, wt.Path); });
        }
        public MemorySample Memory;
        public string PortsProblem;
        /// <summary>
        /// Fixed once when the context is created; checks compare against this single moment. Each
        /// finding, however, stamps its own MeasuredAtUtc.
        /// </summary>
        public DateTime NowUtc = DateTime.UtcNow;

        ProcessSnapshot snapshot;
        List<PortEntry> ports;
        Landscape landscape;

        public ProcessSnapshot Snapshot
        {
            // The snapshot is taken on first access, under the lock, and every later reader gets
            // the same instance.
            get { lock (gate) { return snapshot ?? (snapshot = Reader.Take()); } }
        }
        public List<PortEntry> Ports
        {
            get
            {
                lock (gate)
                {
                    if (ports != null) return ports;
                    // A failure to read ports is recorded in PortsProblem, and an empty list is
                    // cached, so later readers get no listeners instead of an exception.
                    try { ports = PortReader.Listeners(); }
                    catch (Exception ex) { PortsProblem = ex.Message; ports = new List<PortEntry>(); }
                    return ports;
                }
            }
        }

        // The resolved picture, built once per scan and shared by the checks,
        // the repair step and the report - so every part of the application is
        // looking at the same answer.
        public Landscape Landscape
        {
            get
            {
                // Snapshot and Ports are fetched before taking the lock; each takes the same lock
                // itself. Worktrees must already be filled, because the landscape is cached after
                // its first build.
                ProcessSnapshot processes = Snapshot;
                List<PortEntry> listeners = Ports;
                lock (gate)
                    return landscape ?? (landscape = DevLandscape.Analyze(processes, listeners, Worktrees, Rules, Inspector, Records));
            }
        }

        // Builders, so every finding of a check carries a uniform identity.
        public Finding New(ICheck check, string key, string title, FindingStatus status, Severity severity = Severity.None)
        {
            return new Finding
            {
                CheckId = check.Id,
                CheckVersion = check.Version,
                Section = check.Section,
                Key = key,
                Title = title,
                Status = status,
                Severity = severity,
                WhatWasChecked = check.Detection,
                MeasuredAtUtc = DateTime.UtcNow
            };
        }
    }
}

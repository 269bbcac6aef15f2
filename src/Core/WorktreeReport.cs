using System;
using System.Collections.Generic;
using System.Linq;

namespace PCHealthCheck.Core
{
    /// <summary>One package.json command compared with the pack.</summary>
    public sealed class ScriptFinding
    {
        public RefScript Ref;
        public bool Present;
        public string Actual;
        public bool Ok;
    }

    /// <summary>One launcher file compared with the pack.</summary>
    public sealed class FileFinding
    {
        public RefFile Ref;
        public FileState State;
        public string Note;
        public string RawSha;
        public string NormSha;
        public DateTime? LastWriteUtc;
        /// <summary>The known older version the file holds, when State is KnownOutdated.</summary>
        public KnownOutdated Outdated;
    }

    /// <summary>What WorktreeInspector found in one working copy.</summary>
    public sealed class WorktreeReport
    {
        public WorktreeRef Wt;
        public CleanupReference Reference;
        public WtState State;
        public string Problem;
        public byte[] PackageJsonRaw;
        public List<ScriptFinding> Scripts = new List<ScriptFinding>();
        public List<FileFinding> Files = new List<FileFinding>();
        public List<string> Notes = new List<string>();
        public RepairPlan Plan;
        /// <summary>Null when Git could not tell or was not asked.</summary>
        public bool? HeadContainsReference;
        public DateTime InspectedUtc = DateTime.UtcNow;

        /// <summary>The files the pack requires; test files are left out.</summary>
        public IEnumerable<FileFinding> Required { get { return Files.Where(f => f.Ref.Required); } }

        public string StateLabel
        {
            get
            {
                switch (State)
                {
                    case WtState.Verified: return "verified";
                    case WtState.Outdated: return "outdated (a known older version)";
                    case WtState.NeedsReview: return "customized or incomplete";
                    default: return "could not be inspected";
                }
            }
        }

        string Heading { get { return Wt.ShortName + " (" + Wt.Path + ")"; } }

        /// <summary>A heading line for the copy and its state, then one line per file and command.</summary>
        public List<string> DetailLines()
        {
            var lines = new List<string> { Heading + ": " + StateLabel };
            foreach (FileFinding f in Files)
                lines.Add("  " + f.Ref.Path + (f.Ref.Required ? "" : " (test file)") + ": " + FileText(f) + (f.Note != null ? " - " + f.Note : ""));
            foreach (ScriptFinding s in Scripts)
                lines.Add("  package.json \"" + s.Ref.Name + "\": " + (s.Ok ? "as in the reference" : s.Present ? "different (" + s.Actual + ")" : "missing"));
            if (Problem != null) lines.Add("  Problem: " + Problem);
            foreach (string n in Notes) lines.Add("  Note: " + n);
            return lines;
        }

        static string FileText(FileFinding f)
        {
            switch (f.State)
            {
                case FileState.Match: return "matches the reference";
                case FileState.MatchVariant: return "matches the reference where it starts and owns the processes";
                case FileState.KnownOutdated:
                    return "a known older version" + (f.Outdated.SourceRevision != null ? " (" + f.Outdated.SourceRevision + ")" : "")
                        + (f.Outdated.Repairable ? "" : ", not replaceable automatically");
                case FileState.Missing: return "missing";
                case FileState.Different: return "changed (not a known version)";
                default: return "could not be read";
            }
        }

        /// <summary>Evidence for several copies; copies with the same details are listed together under one heading.</summary>
        public static List<string> Grouped(IEnumerable<WorktreeReport> reports)
        {
            var lines = new List<string>();
            foreach (var same in reports.GroupBy(r => r.StateLabel + "\n" + string.Join("\n", r.DetailLines().Skip(1))))
            {
                lines.Add(string.Join(", ", same.Select(r => r.Heading)) + ": " + same.First().StateLabel);
                lines.AddRange(same.First().DetailLines().Skip(1));
            }
            return lines;
        }
    }
}

/*
 * Holds what was gathered about one process, plus a small identity snapshot that pairs its PID
 * with its creation time and name. The creation time tells a process apart from a later one that
 * reuses the same PID. ProcInfo computes its lowercased and slash-normalised strings on first read
 * and caches them, so Name and CommandLine should be set before those properties are read.
 */
using System;
using System.Collections.Generic;

namespace PCHealthCheck.Core {

    /// Identifies one process instance by PID, start time and image name.
    public sealed class ProcIdentity {
        public int Pid;
        public long CreateFileTime;
        public string Name;

        public ProcIdentity() {
        }
        public ProcIdentity(ProcInfo p) {
            Pid = p.Pid;
            CreateFileTime = p.CreateFileTime;
            Name = p.Name;
        }

        public override string ToString() {
            // A CreateFileTime of zero or less is shown as "unknown" instead of a 1601 date.
            return Name + " PID " + Pid + " (started " + (CreateFileTime > 0 ? TimeUtil.Display(DateTime.FromFileTimeUtc(CreateFileTime)) : "unknown") + ")";
        }

        public Dictionary<string, object> ToJson() {
            // pid is boxed as a long, the same integer type as createFileTime.
            return new Dictionary<string, object> {
                { "pid", (long)Pid }, { "createFileTime", CreateFileTime }, { "name", Name }
            };
        }
    }

    /// A process as observed.
    public sealed class ProcInfo {
        public int Pid;
        public int ParentPid;
        public int SessionId;
        public long CreateFileTime;
        public string Name;
        public string ImagePath;
        public string CommandLine;
        public int Threads;
        public int Handles;
        public long WorkingSet;
        public long PrivateWorkingSet;
        public long PrivateCommit;
        public bool Accessible;

        /// <summary>
        /// DateTime.MinValue stands for an unknown start time.
        /// </summary>
        public DateTime CreatedUtc { get { return CreateFileTime > 0 ? DateTime.FromFileTimeUtc(CreateFileTime) : DateTime.MinValue; } }
        /// <summary>
        /// Builds a new snapshot on each read, copying the current field values.
        /// </summary>
        public ProcIdentity Identity { get { return new ProcIdentity(this); } }

        // derived lazily
        string cmdNorm; string nameLower; internal string cwd; internal bool cwdRead;
        /// <summary>
        /// Computed once and never refreshed, so a later change to CommandLine is not reflected.
        /// For example, C:\Tools\Node.EXE x becomes c:/tools/node.exe x; a null command line gives
        /// "".
        /// </summary>
        public string CmdNorm { get { return cmdNorm ?? (cmdNorm = (CommandLine ?? "").Replace('\\', '/').ToLowerInvariant()); } }
        public string NameLower { get { return nameLower ?? (nameLower = (Name ?? "").ToLowerInvariant()); } }

        public string Describe() {
            return Name + " PID " + Pid + ", started " + (CreateFileTime > 0 ? TimeUtil.Display(CreatedUtc) : "unknown");
        }
    }
}

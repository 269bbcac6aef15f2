/*
 * Holds one repair backup's metadata and converts it to and from the dictionary form written to
 * manifest.json. ToJson turns each entry's Created flag into an "action" string, "created" or
 * "modified". FromJson maps only "created" back to true, so any other action string reads as a
 * modified file. Folder is not serialized: the caller passes in the directory the manifest was
 * read from.
 */
using System;
using System.Collections.Generic;

namespace PCHealthCheck.Core {

    /// <summary>
    /// A backup created before a repair, with a manifest.json and an
    /// original\ folder holding the files the repair replaced.
    /// </summary>
    public sealed class BackupRecord {
        public string BackupId;
        public string Folder;             // the per-backup directory
        public DateTime CreatedUtc;
        /// <summary>
        /// Null while the repair is live. It is set when a rollback or a full automatic recovery
        /// completes, and once set, Rollback refuses the backup.
        /// </summary>
        public DateTime? RolledBackUtc;
        public string Worktree;
        public string WorktreeName;
        public string ReferenceLabel;
        public string AppVersion;
        public List<BackupEntry> Entries = new List<BackupEntry>();
        /// <summary>
        /// Absolute paths of directories the repair had to create. Restore later tries to remove
        /// them, deepest first and only when empty.
        /// </summary>
        public List<string> CreatedDirectories = new List<string>();

        public Dictionary<string, object> ToJson() {
            var files = new List<object>();
            foreach (var e in Entries) files.Add(new Dictionary<string, object> {
                { "path", e.Path },
                { "action", e.Created ? "created" : "modified" },
                { "originalSha256", e.OriginalSha },
                { "newSha256", e.NewSha }
            });
            return new Dictionary<string, object> {
                { "backupId", BackupId },
                { "createdUtc", TimeUtil.Iso(CreatedUtc) },
                { "rolledBackUtc", RolledBackUtc.HasValue ? TimeUtil.Iso(RolledBackUtc.Value) : null },
                { "worktree", Worktree },
                { "worktreeName", WorktreeName },
                { "reference", ReferenceLabel },
                { "appVersion", AppVersion },
                { "entries", files },
                { "createdDirectories", new List<object>(CreatedDirectories) }
            };
        }

        public static BackupRecord FromJson(object o, string folder) {
            var b = new BackupRecord {
                BackupId = Json.Str(o, "backupId"),
                Folder = folder,
                CreatedUtc = TimeUtil.ParseIso(Json.Str(o, "createdUtc"), DateTime.MinValue),
                Worktree = Json.Str(o, "worktree"),
                WorktreeName = Json.Str(o, "worktreeName"),
                ReferenceLabel = Json.Str(o, "reference"),
                AppVersion = Json.Str(o, "appVersion")
            };
            string rolled = Json.Str(o, "rolledBackUtc");
            // A null or absent value leaves RolledBackUtc unset, so the record reads as not yet
            // rolled back.
            if (rolled != null) b.RolledBackUtc = TimeUtil.ParseIso(rolled, DateTime.MinValue);
            foreach (object e in Json.List(o, "entries")) {
                b.Entries.Add(new BackupEntry {
                    Path = Json.Str(e, "path"),
                    Created = Json.Str(e, "action") == "created",
                    OriginalSha = Json.Str(e, "originalSha256"),
                    NewSha = Json.Str(e, "newSha256")
                });
            }
            // Each element is cast to string, so a non-string value in this list throws
            // InvalidCastException.
            foreach (object d in Json.List(o, "createdDirectories")) b.CreatedDirectories.Add((string)d);
            return b;
        }
    }
}

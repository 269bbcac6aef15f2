using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCHealthCheck.Core
{
    /// <summary>Where the tool keeps its data on this PC.</summary>
    public sealed class AppPaths
    {
        public readonly string HistoryDir;
        public readonly string BackupsDir;
        /// <summary>Installed project packs, one folder each.</summary>
        public readonly string ReferencesDir;
        public readonly string ImportedNotesFile;
        public readonly string DefaultExportDir;
        public readonly string SettingsFile;
        public readonly string LogFile;

        public AppPaths(string dataDir, string exportDir)
        {
            HistoryDir = Path.Combine(dataDir, "history");
            BackupsDir = Path.Combine(dataDir, "backups");
            ReferencesDir = Path.Combine(dataDir, "references");
            ImportedNotesFile = Path.Combine(dataDir, "imported-notes.json");
            SettingsFile = Path.Combine(dataDir, "settings.json");
            LogFile = Path.Combine(dataDir, "pchealthcheck.log");
            DefaultExportDir = exportDir;
        }

        public static AppPaths Default()
        {
            return new AppPaths(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCHealthCheck"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PC Health Check reports"));
        }
    }

    public sealed class ProjectSetting
    {
        public string Name;
        public string MainPath;
        public string ReferenceId;
    }

    /// <summary>The user's settings, kept as JSON in the data folder.</summary>
    public sealed class Settings
    {
        public List<ProjectSetting> Projects = new List<ProjectSetting>();
        public List<string> ProtectedNames = new List<string>();
        public List<string> ProtectedPaths = new List<string>();
        public int CheckTimeoutSeconds = 60;
        public int GitTimeoutSeconds = 20;
        public int MaxStoredScans = 200;
        public int MaxStoredRecords = 200;
        /// <summary>One of the durations the observation window offers.</summary>
        public int ObservationSeconds = 60;

        /// <summary>A missing file gives the defaults; an unreadable one gives the defaults and a log line.</summary>
        public static Settings Load(AppPaths paths)
        {
            var s = new Settings();
            if (!File.Exists(paths.SettingsFile)) return s;
            try
            {
                object o = Json.Parse(File.ReadAllText(paths.SettingsFile));
                foreach (object p in Json.List(o, "projects"))
                    s.Projects.Add(new ProjectSetting { Name = Json.Str(p, "name"), MainPath = Json.Str(p, "mainPath"), ReferenceId = Json.Str(p, "referenceId") });
                s.ProtectedNames = Json.List(o, "protectedNames").OfType<string>().ToList();
                s.ProtectedPaths = Json.List(o, "protectedPaths").OfType<string>().ToList();
                s.CheckTimeoutSeconds = (int)Json.Long(o, "checkTimeoutSeconds", s.CheckTimeoutSeconds);
                s.GitTimeoutSeconds = (int)Json.Long(o, "gitTimeoutSeconds", s.GitTimeoutSeconds);
                s.MaxStoredScans = (int)Json.Long(o, "maxStoredScans", s.MaxStoredScans);
                s.MaxStoredRecords = (int)Json.Long(o, "maxStoredRecords", s.MaxStoredRecords);
                s.ObservationSeconds = (int)Json.Long(o, "observationSeconds", s.ObservationSeconds);
            }
            catch (Exception ex)
            {
                Log.Write("Settings could not be read, the defaults are used: " + ex.Message);
                return new Settings();
            }
            return s;
        }

        /// <summary>Throws when the file cannot be written, so the caller can say so.</summary>
        public void Save(AppPaths paths)
        {
            var o = new Dictionary<string, object>
            {
                { "projects", Projects.Select(p => (object)new Dictionary<string, object> { { "name", p.Name }, { "mainPath", p.MainPath }, { "referenceId", p.ReferenceId } }).ToList() },
                { "protectedNames", new List<object>(ProtectedNames) },
                { "protectedPaths", new List<object>(ProtectedPaths) },
                { "checkTimeoutSeconds", (long)CheckTimeoutSeconds }, { "gitTimeoutSeconds", (long)GitTimeoutSeconds },
                { "maxStoredScans", (long)MaxStoredScans }, { "maxStoredRecords", (long)MaxStoredRecords },
                { "observationSeconds", (long)ObservationSeconds }
            };
            Directory.CreateDirectory(Path.GetDirectoryName(paths.SettingsFile));
            AtomicFile.WriteAllText(paths.SettingsFile, Json.Write(o, true));
        }
    }
}

/*
 * Drives the on-disk stores inside a throwaway directory. The first fact covers history trimming
 * per kind, removal of the dropped entries' content files and the memory series read back. The
 * second covers the settings save and load round trip and its fallback to defaults on damaged
 * text.
 */
using System;
using System.IO;
using System.Linq;
using PCHealthCheck.Core;
using Xunit;

namespace PCHealthCheck.Tests
{
    /// <summary>Previous results and the project list, as kept on disk.</summary>
    public class StoreTests
    {
        /// <summary>
        /// The id is the kind plus the minute, and available memory is that many MiB, so the series
        /// can be checked by value.
        /// </summary>
        static HistoryEntry Entry(string kind, int minute, bool cancelled = false)
        {
            DateTime at = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).AddMinutes(minute);
            return new HistoryEntry
            {
                Id = kind + minute, Kind = kind, TimeUtc = at, Headline = kind + " at " + minute, Cancelled = cancelled,
                Memory = new MemorySample { TakenUtc = at, TotalPhysical = 16L << 30, AvailablePhysical = minute << 20, BootUtc = at.AddHours(-1) }
            };
        }

        [Fact]
        public void HistoryKeepsTheNewestOfEachKindAndDropsTheirFiles()
        {
            using (var dir = new TempDir())
            {
                // Both limits are set to 5; the assertions show that each kind keeps its own five
                // newest entries.
                var store = new HistoryStore(dir.Path, 5, 5);
                // Seven scans, the last one cancelled, each with content holding its index.
                for (int i = 0; i < 7; i++) store.Save(Entry("scan", i, cancelled: i == 6), new System.Collections.Generic.Dictionary<string, object> { { "n", (long)i } });
                // Observations carry memory samples too, yet the series checked below holds only
                // scans 2 to 5.
                for (int i = 0; i < 6; i++) store.Save(Entry("observation", 100 + i), new System.Collections.Generic.Dictionary<string, object>());

                var entries = store.Entries();
                // Newest first: scan0 and scan1 are dropped, while the cancelled scan6 stays in
                // the list.
                Assert.Equal(new[] { "scan6", "scan5", "scan4", "scan3", "scan2" }, entries.Where(e => e.Kind == "scan").Select(e => e.Id).ToArray());
                Assert.Equal(5, entries.Count(e => e.Kind == "observation"));
                // Five kept per kind leaves ten content files, so the dropped entries' files are
                // deleted.
                Assert.Equal(10, Directory.GetFiles(dir.Path, "*-*.json").Length);
                Assert.Contains("\"n\": 4", store.ReadContent(entries.First(e => e.Id == "scan4")));
                // The memory series reads back the stored samples, oldest first, without cancelled checks.
                Assert.Equal(new long[] { 2 << 20, 3 << 20, 4 << 20, 5 << 20 }, store.MemorySeries().Select(m => m.AvailablePhysical).ToArray());
            }
        }

        [Fact]
        public void ProjectsAndSettingsSurviveASaveAndDamagedSettingsFallBackToDefaults()
        {
            using (var dir = new TempDir())
            {
                var paths = new AppPaths(dir.Sub("data"), dir.Sub("reports"));
                Assert.Empty(Settings.Load(paths).Projects);

                var settings = new Settings { ObservationSeconds = 120 };
                settings.Projects.Add(new ProjectSetting { Name = "app", MainPath = dir.Sub("app"), ReferenceId = "demo" });
                settings.ProtectedNames.Add("backupagent");
                settings.Save(paths);
                Settings read = Settings.Load(paths);
                Assert.Equal("app|" + dir.Sub("app") + "|demo", string.Join("|", read.Projects[0].Name, read.Projects[0].MainPath, read.Projects[0].ReferenceId));
                Assert.Equal(120, read.ObservationSeconds);
                Assert.Equal(new[] { "backupagent" }, read.ProtectedNames);

                // Truncated JSON: Load must not throw and must fall back to default settings.
                File.WriteAllText(paths.SettingsFile, "{ \"projects\": [ ");
                Settings damaged = Settings.Load(paths);
                Assert.Empty(damaged.Projects);
                Assert.Equal(new Settings().CheckTimeoutSeconds, damaged.CheckTimeoutSeconds);
            }
        }
    }
}

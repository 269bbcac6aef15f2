/*
 * Test helpers build throwaway folders, project packs and working copies on disk, and start, find
 * and stop real processes for the system tests. Pack.Install writes a references folder whose
 * manifest expects the Reviewed launcher and both package.json commands. Pack.WorkingCopy builds a
 * copy that can match the manifest, hold the known older launcher, or lack the launcher or the
 * dev:stop command. Processes.Await polls fresh process snapshots until a predicate matches.
 * Processes.Running opens a process handle with ProcessOps.OpenVerified and checks it with
 * ProcessOps.HasExited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using PCHealthCheck.Core;
using Xunit;

// The system tests start and stop real processes and share one history of process counters.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCHealthCheck.Tests
{
    /// <summary>A temporary folder, deleted when the test ends.</summary>
    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// The folder name is the "pchc-test-" prefix plus the first 10 hex digits of a new GUID,
        /// so each instance gets its own folder under the system temp path.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pchc-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string Sub(string name) { return System.IO.Path.Combine(Path, name); }

        public void Dispose()
        {
            // Errors from the delete are swallowed, so a failed cleanup never throws out of
            // Dispose or changes a test's result.
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }

    /// <summary>Real processes for the tests that run on this machine's process list.</summary>
    static class Processes
    {
        public static Process Start(string file, string arguments, string folder = null)
        {
            // Redirecting standard output and error requires UseShellExecute to be false.
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (folder != null) psi.WorkingDirectory = folder;
            return Process.Start(psi);
        }

        /// <summary>Waits up to ten seconds for a process the snapshot shows.</summary>
        public static ProcInfo Await(Func<ProcInfo, bool> test)
        {
            // 100 passes with a 100 ms sleep between them give the ten-second limit.
            for (int i = 0; i < 100; i++)
            {
                // A new snapshot is taken on every pass, and the first process that passes the
                // test is returned.
                foreach (ProcInfo p in new ProcessReader().Take().All) if (test(p)) return p;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The process did not appear.");
        }

        /// <summary>Asked as the stop actions ask it: an ended process that is not yet reaped has ended.</summary>
        public static bool Running(ProcIdentity id)
        {
            var ops = new ProcessOps();
            string error;
            // A null handle from OpenVerified counts as not running; otherwise the process is
            // running until HasExited reports it has ended.
            using (SafeKernelHandle h = ops.OpenVerified(id, ProcessOps.WatchAccess, out error))
                return h != null && !ops.HasExited(h);
        }

        public static void Kill(int pid)
        {
            // GetProcessById throws when no such process exists, so a process that has already
            // ended is ignored.
            try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        }
    }

    /// <summary>A small project pack: one launcher file, two package.json commands.</summary>
    static class Pack
    {
        /// <summary>
        /// Reviewed is the launcher the manifest expects, and Older is its listed known outdated
        /// version.
        /// </summary>
        public const string Reviewed = "// launcher: owns the dev server through a job\nexport function start() {}\n";
        public const string Older = "// launcher: old version without ownership\nexport function start() {}\n";
        /// <summary>
        /// The outdated package.json has only "dev"; the verified one also has "dev:stop" right
        /// after it, matching the manifest's insertAfter.
        /// </summary>
        public const string PackageJsonOutdated = "{\n  \"name\": \"app\",\n  \"scripts\": {\n    \"dev\": \"node scripts/dev.mjs\"\n  }\n}\n";
        public const string PackageJsonVerified = "{\n  \"name\": \"app\",\n  \"scripts\": {\n    \"dev\": \"node scripts/dev.mjs\",\n    \"dev:stop\": \"node scripts/dev.mjs --stop\"\n  }\n}\n";

        public static Dictionary<string, object> Manifest(string id, object process)
        {
            // The launcher's expected hash is the hash of Reviewed, and Older's hash is listed as
            // a repairable known older version.
            return new Dictionary<string, object>
            {
                { "id", id }, { "referenceVersion", 1L }, { "title", "Demo pack" },
                { "sourceRevision", "abcdef0123456789" }, { "sourceRevisionDate", "2026-01-01" }, { "verifiedOn", "2026-01-02" },
                { "files", new List<object> { new Dictionary<string, object> {
                    { "path", "scripts/dev.mjs" }, { "role", "runtime" }, { "sha256", Sha(Reviewed) },
                    { "knownOutdated", new List<object> { new Dictionary<string, object> {
                        { "sha256", Sha(Older) }, { "sourceRevision", "0011223344" }, { "note", "before the launcher" }, { "repairable", true } } } } } } },
                { "packageScripts", new List<object> {
                    new Dictionary<string, object> { { "name", "dev" }, { "expected", "node scripts/dev.mjs" } },
                    new Dictionary<string, object> { { "name", "dev:stop" }, { "expected", "node scripts/dev.mjs --stop" }, { "insertAfter", "dev" } } } },
                { "process", process }
            };
        }

        /// <summary>
        /// Hashes come from Hashing.NormalizedSha256 of the UTF-8 bytes, not from a raw SHA-256 of
        /// the text.
        /// </summary>
        static string Sha(string text) { return Hashing.NormalizedSha256(Encoding.UTF8.GetBytes(text)); }

        /// <summary>Installs the pack in a references folder, as a user copies it there.</summary>
        public static string Install(string referencesDir, string id = "demo", object process = null)
        {
            string folder = System.IO.Path.Combine(referencesDir, id);
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "files", "scripts"));
            File.WriteAllText(System.IO.Path.Combine(folder, "manifest.json"), Json.Write(Manifest(id, process), true));
            // The pack's own copy of the launcher sits under files/ at the same relative path it
            // has in a working copy.
            File.WriteAllText(System.IO.Path.Combine(folder, "files", "scripts", "dev.mjs"), Reviewed);
            return folder;
        }

        /// <summary>A working copy (a folder with a .git directory) holding the given launcher and package.json.</summary>
        public static string WorkingCopy(string path, string launcher, string packageJson)
        {
            // An empty .git directory is all the copy needs to count as a working copy.
            Directory.CreateDirectory(System.IO.Path.Combine(path, ".git"));
            Directory.CreateDirectory(System.IO.Path.Combine(path, "scripts"));
            // Passing a null launcher leaves scripts/dev.mjs absent, so the launcher is reported
            // as missing.
            if (launcher != null) File.WriteAllText(System.IO.Path.Combine(path, "scripts", "dev.mjs"), launcher);
            File.WriteAllText(System.IO.Path.Combine(path, "package.json"), packageJson);
            return path;
        }
    }
}

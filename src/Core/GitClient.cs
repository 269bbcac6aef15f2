/*
 * Runs external programs, chiefly git, as child processes with a hard timeout, and parses what Git
 * reports about a project's worktrees. GitClient builds each git command line and adds a fixed
 * environment that turns off prompts, paging and optional locks. It then hands the command to
 * ChildRunner, which starts the process, collects standard output and error line by line, and
 * fills a RunResult. ChildRunner puts each child in a Windows job object set to kill on close. It
 * keeps the live jobs in a list under a lock so KillAll and Dispose can end them from another
 * thread, and each Run removes its job before returning. RunResult reduces the outcome to a
 * success flag and a one-line problem text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PCHealthCheck.Core
{
    public sealed class RunResult
    {
        public bool TimedOut;
        public bool Cancelled;
        public bool StartFailed;
        public string Error;
        /// <summary>
        /// Stays -1 unless the child exited by itself, because ChildRunner sets it only on the
        /// normal exit path; a timed-out or cancelled run keeps -1.
        /// </summary>
        public int ExitCode = -1;
        /// <summary>
        /// These start empty rather than null, so Problem can trim StdErr even when the process
        /// never started.
        /// </summary>
        public string StdOut = "";
        public string StdErr = "";

        /// <summary>
        /// A run counts as successful only when it started, finished before the deadline, was not
        /// cancelled and exited with code 0.
        /// </summary>
        public bool Ok { get { return !TimedOut && !Cancelled && !StartFailed && ExitCode == 0; } }
        /// <summary>A short, redacted one-liner for diagnostics, or null when nothing went wrong.</summary>
        public string Problem
        {
            get
            {
                // The checks run in priority order: a start failure wins over a timeout, a timeout
                // over cancellation, and cancellation over a non-zero code.
                if (StartFailed) return "could not be started: " + Error;
                if (TimedOut) return "did not answer in time and was stopped";
                if (Cancelled) return "was cancelled";
                // Only the first line of the trimmed standard error is kept, passed through
                // Redactor.Clean; for example, exit code 128 with two lines of stderr gives
                // "exited with code 128: " followed by the cleaned first line.
                if (ExitCode != 0) return "exited with code " + ExitCode + (StdErr.Trim().Length > 0 ? ": " + Redactor.Clean(StdErr.Trim().Split('\n')[0]) : "");
                return null;
            }
        }
    }

    /// <summary>
    /// Runs a child process with a hard timeout. The child never inherits the
    /// parent's console or stdin, so it cannot hang waiting for input.
    /// </summary>
    public class ChildRunner : IDisposable
    {
        /// <summary>
        /// Guards activeJobs, which Run adds to and removes from while KillAll may be walking the
        /// list on another thread.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<SafeKernelHandle> activeJobs = new List<SafeKernelHandle>();
        /// <summary>
        /// Set by Dispose; Run checks it before starting and on every pass of its wait loop, and a
        /// set flag turns the run into a cancelled one.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Starts exe with output, error and input redirected, then waits up to timeoutMs in 40 ms
        /// slices while watching token and the disposed flag. It returns a RunResult holding the
        /// captured text. A failure to start is reported through StartFailed and Error rather than
        /// thrown. The environment entries are added to, or replace, the inherited variables.
        /// </summary>
        public virtual RunResult Run(string exe, string arguments, string workingDirectory, int timeoutMs, CancellationToken token, IDictionary<string, string> environment = null)
        {
            RunResult result = new RunResult();
            // These two checks return before any process is created, so a disposed runner or an
            // already cancelled token gives Cancelled with ExitCode -1.
            if (disposed) { result.Cancelled = true; return result; }
            if (token.IsCancellationRequested) { result.Cancelled = true; return result; }
            ProcessStartInfo psi = new ProcessStartInfo(exe, arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Stdin is redirected so the child gets a pipe instead of the parent's console; the
            // pipe is closed right after start.
            psi.RedirectStandardInput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            if (!String.IsNullOrEmpty(workingDirectory)) psi.WorkingDirectory = workingDirectory;
            if (environment != null) foreach (KeyValuePair<string, string> pair in environment) psi.EnvironmentVariables[pair.Key] = pair.Value;

            // May be null when the job cannot be created or configured; the run then goes ahead
            // without a job, and Kill relies on Process.Kill alone.
            SafeKernelHandle job = CreateKillOnCloseJob();
            Process p = null;
            try
            {
                try
                {
                    p = Process.Start(psi);
                }
                catch (Exception ex)
                {
                    result.StartFailed = true;
                    result.Error = ex.Message;
                    return result;
                }
                // Paired with ChildEnded in the inner finally, which is entered only once the
                // process has started, so the two counts stay balanced even on a start failure.
                DiagnosticsTracker.ChildStarted();
                try
                {
                    if (job != null)
                    {
                        Native.AssignProcessToJobObject(job, p.Handle);
                        // Registering the job lets KillAll reach this child from another thread
                        // while Run is still waiting on it.
                        lock (gate) { activeJobs.Add(job); }
                    }
                    // Closing stdin straight away gives the child end of input, so a read from
                    // stdin returns at once instead of waiting; a failure to close is ignored.
                    try { p.StandardInput.Close(); } catch (Exception) { }

                    StringBuilder stdout = new StringBuilder();
                    StringBuilder stderr = new StringBuilder();
                    ManualResetEventSlim outputEnded = new ManualResetEventSlim(false);
                    ManualResetEventSlim errorEnded = new ManualResetEventSlim(false);
                    // The handlers run on thread-pool threads, so each builder is locked both on
                    // append and on the final read; a null Data marks the end of that stream and
                    // sets the matching event.
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            lock (stdout) { stdout.Append(e.Data).Append('\n'); }
                            return;
                        }
                        try { outputEnded.Set(); } catch (ObjectDisposedException) { }
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            lock (stderr) { stderr.Append(e.Data).Append('\n'); }
                            return;
                        }
                        try { errorEnded.Set(); } catch (ObjectDisposedException) { }
                    };
                    // Both streams are read asynchronously before the wait starts, so a child that
                    // fills one pipe cannot stall while the parent waits for it to exit.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // Poll WaitForExit in short slices, killing the process as soon as the task is cancelled.
                    Stopwatch timer = Stopwatch.StartNew();
                    while (true)
                    {
                        // Exit is checked before cancellation and the deadline, so a process that
                        // ends in the same slice as a cancel still counts as finished; with
                        // timeoutMs 30000 the loop runs about 750 slices.
                        if (p.WaitForExit(40)) break;
                        if (token.IsCancellationRequested || disposed) { result.Cancelled = true; break; }
                        if (timer.ElapsedMilliseconds >= timeoutMs) { result.TimedOut = true; break; }
                    }

                    if (result.Cancelled || result.TimedOut)
                    {
                        // Kill ends the whole job first and then the process itself; the 3-second
                        // wait lets the exit settle before Dispose, and ExitCode stays -1 on this
                        // path.
                        Kill(job, p);
                        p.WaitForExit(3000);
                    }
                    else
                    {
                        // Bounded wait: a child that handed its pipes to a descendant keeps them open after it exits.
                        outputEnded.Wait(2000);
                        // Each wait is capped at 2 seconds, so text arriving later is not
                        // included; the exit code is read only on this path.
                        errorEnded.Wait(2000);
                        result.ExitCode = p.ExitCode;
                    }

                    // The copies are taken under the same locks the handlers use, because late
                    // events may still be appending.
                    lock (stdout) { result.StdOut = stdout.ToString(); }
                    lock (stderr) { result.StdErr = stderr.ToString(); }
                    return result;
                }
                finally
                {
                    DiagnosticsTracker.ChildEnded();
                }
            }
            finally
            {
                // Runs on every path, including a start failure: the process is disposed, then the
                // job is taken out of the list before its handle is closed, and with kill-on-close
                // set, closing the last job handle ends anything still inside the job.
                if (p != null) p.Dispose();
                if (job != null)
                {
                    lock (gate) { activeJobs.Remove(job); }
                    job.Dispose();
                }
            }
        }

        /// <summary>
        /// Both steps are tried because job may be null; any exception, such as the process exiting
        /// between the check and Kill, is swallowed.
        /// </summary>
        private static void Kill(SafeKernelHandle job, Process process)
        {
            try
            {
                if (job != null && !job.IsClosed) Native.TerminateJobObject(job, 1);
                if (!process.HasExited) process.Kill();
            }
            catch (Exception) { }
        }

        /// <summary>A job whose handle dies with this process, killing every child with it.</summary>
        private static SafeKernelHandle CreateKillOnCloseJob()
        {
            // Creates an unnamed job with default security; an invalid handle makes the runner
            // fall back to running without a job.
            SafeKernelHandle job = Native.CreateJobObject(IntPtr.Zero, null);
            if (job.IsInvalid) { job.Dispose(); return null; }
            // The loop zeroes the extended limit structure in 8-byte steps.
            IntPtr info = Marshal.AllocHGlobal(Native.JobExtendedLimitSize);
            try
            {
                // All zero: no job-wide limits besides KILL_ON_JOB_CLOSE in the extended info below.
                for (int i = 0; i < Native.JobExtendedLimitSize; i += 8) Marshal.WriteInt64(info, i, 0);
                // JOBOBJECT_EXTENDED_LIMIT_INFORMATION: LimitFlags at offset 16.
                Marshal.WriteInt32(info, 16, (int)Native.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE);
                // If the limit cannot be set, closing the job would not kill its processes, so the
                // job is discarded and null is returned.
                if (!Native.SetInformationJobObject(job, Native.JobObjectExtendedLimitInformation, info, Native.JobExtendedLimitSize))
                {
                    job.Dispose();
                    return null;
                }
            }
            finally { Marshal.FreeHGlobal(info); }
            // The caller owns the returned handle and must dispose it; Run does this in its outer
            // finally.
            return job;
        }

        /// <summary>Terminates every process still tied to a job, for example on cancellation.</summary>
        public void KillAll()
        {
            // Holding the lock keeps Run from removing a job while the list is walked, and the
            // IsClosed check skips any handle that is already closed.
            lock (gate)
            {
                foreach (SafeKernelHandle job in activeJobs)
                {
                    try { if (!job.IsClosed) Native.TerminateJobObject(job, 1); }
                    catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            // Setting the flag first makes any Run still looping report Cancelled and makes later
            // calls return at once; KillAll then ends the processes still running.
            disposed = true;
            KillAll();
        }
    }

    /// <summary>
    /// Every git invocation the tool makes. Git never prompts, pages or takes optional locks.
    /// </summary>
    public class GitClient
    {
        /// <summary>
        /// Passed to every git child: GIT_TERMINAL_PROMPT=0 stops credential prompts, GIT_PAGER=cat
        /// turns off paging, and LC_ALL=C keeps Git's messages in their untranslated form.
        /// </summary>
        private static readonly Dictionary<string, string> Env = new Dictionary<string, string>
        {
            { "GIT_OPTIONAL_LOCKS", "0" },   // never take optional git locks
            { "GIT_TERMINAL_PROMPT", "0" },
            { "GIT_PAGER", "cat" },
            { "LC_ALL", "C" },
        };

        private readonly ChildRunner runner;
        private readonly int timeoutMs;
        private string gitPath;

        public GitClient(ChildRunner runner, int timeoutSeconds)
        {
            this.runner = runner;
            // Converts seconds to milliseconds with a floor of 2 seconds; for example, 0 or 1
            // gives 2000 ms and 30 gives 30000 ms.
            this.timeoutMs = Math.Max(2, timeoutSeconds) * 1000;
        }

        public string GitPath
        {
            get
            {
                // The lookup runs only once per instance: the found path, or an empty string when
                // none exists, is cached, so a Git installed later is seen only by a new
                // GitClient.
                if (gitPath != null) return gitPath;
                // PATH entries are split on ';' and tried in order; an entry that makes
                // Path.Combine throw, such as one with invalid characters, is skipped.
                foreach (string part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    if (String.IsNullOrWhiteSpace(part)) continue;
                    try
                    {
                        string candidate = Path.Combine(part.Trim(), "git.exe");
                        if (File.Exists(candidate)) return gitPath = candidate;
                    }
                    catch (Exception) { }
                }

                // The fallback is the cmd folder of a Git installation under Program Files.
                string program = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd", "git.exe");
                return gitPath = File.Exists(program) ? program : "";
            }
        }

        /// <summary>
        /// Reading this property triggers the PATH search the first time.
        /// </summary>
        public bool Available { get { return GitPath.Length > 0; } }

        public virtual RunResult Run(string repository, string arguments, CancellationToken token)
        {
            // Without git.exe no process is started, and the result reads as a start failure so
            // callers handle it like any other failed run.
            if (!Available) return new RunResult { StartFailed = true, Error = "git.exe was not found on this PC." };
            // Every call runs against the given folder through -C. A trailing backslash is removed
            // first so it cannot escape the closing quote; for example, C:\repo\ becomes -C
            // "C:\repo". Setting core.quotepath=false makes Git print non-ASCII paths as they are.
            // The arguments are appended exactly as passed.
            string full = "--no-optional-locks -c core.quotepath=false -C \"" + repository.TrimEnd('\\') + "\" " + arguments;
            // The working directory is left null because -C already chooses the folder.
            return runner.Run(GitPath, full, null, timeoutMs, token, Env);
        }

        /// <summary>
        /// Lists a project's worktrees with `git worktree list --porcelain`.
        /// Returns an empty list and sets problem when Git could not produce an answer.
        /// </summary>
        public List<WorktreeRef> ListWorktrees(ProjectSetting project, CancellationToken token, out string problem)
        {
            problem = null;
            List<WorktreeRef> list = new List<WorktreeRef>();
            // Checked first so that a missing folder gets a clear message instead of a Git error.
            if (!Directory.Exists(project.MainPath))
            {
                problem = "The folder " + project.MainPath + " does not exist.";
                return list;
            }
            RunResult run = Run(project.MainPath, "worktree list --porcelain", token);
            if (!run.Ok) { problem = "Git " + run.Problem + "."; return list; }
            WorktreeRef current = null;
            // Porcelain output is a block of "key value" lines for each worktree, with blocks
            // separated by blank lines; a blank line ends the current block, so key lines after it
            // are ignored until the next "worktree" line.
            foreach (string raw in run.StdOut.Split('\n'))
            {
                // Removes a carriage return left by CRLF line endings, since the split is on '\n'
                // only.
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) { current = null; continue; }
                if (line.StartsWith("worktree ", StringComparison.Ordinal))
                {
                    current = new WorktreeRef
                    {
                        ProjectName = project.Name,
                        MainPath = PathUtil.Normalize(project.MainPath),
                        Path = PathUtil.Normalize(line.Substring(9)) ?? line.Substring(9),
                        ReferenceId = project.ReferenceId,
                    };
                    // Git lists the main worktree first, so only the first entry is marked as
                    // main.
                    current.IsMain = list.Count == 0;
                    list.Add(current);
                    continue;
                }
                if (current == null) continue;
                if (line.StartsWith("HEAD ", StringComparison.Ordinal)) current.Head = line.Substring(5).Trim();
                else if (line.StartsWith("branch ", StringComparison.Ordinal))
                {
                    string b = line.Substring(7).Trim();
                    // For example, "branch refs/heads/feature/x" becomes "feature/x"; any other
                    // ref form is kept whole.
                    current.Branch = b.StartsWith("refs/heads/", StringComparison.Ordinal) ? b.Substring(11) : b;
                }
                else if (line == "detached") current.Detached = true;
                else if (line.StartsWith("prunable", StringComparison.Ordinal)) current.Prunable = true;
                else if (line.StartsWith("locked", StringComparison.Ordinal)) current.Locked = true;
            }
            // A successful run with no worktree lines is still reported as a problem, and the
            // empty list is returned.
            if (list.Count == 0) problem = "Git returned no working copies for " + project.MainPath + ".";
            return list;
        }

        /// <summary>True when <paramref name="ancestor"/> is reachable from <paramref name="descendant"/>.</summary>
        public bool? IsAncestor(string repository, string ancestor, string descendant, CancellationToken token)
        {
            // Null means unknown: a missing revision, one that fails IsPlainRevision, a run that
            // failed or was stopped, or an exit code other than 0 or 1.
            if (String.IsNullOrEmpty(ancestor) || String.IsNullOrEmpty(descendant)) return null;
            if (!IsPlainRevision(ancestor) || !IsPlainRevision(descendant)) return null;
            RunResult run = Run(repository, "merge-base --is-ancestor " + ancestor + " " + descendant, token);
            if (run.TimedOut || run.Cancelled || run.StartFailed) return null;
            // merge-base --is-ancestor exits 0 when the first commit is an ancestor of the second
            // and 1 when it is not; any other code is an error, such as an unknown revision.
            if (run.ExitCode == 0) return true;
            if (run.ExitCode == 1) return false;
            return null;
        }

        /// <summary>A revision that cannot be read as an option or split into further arguments.</summary>
        private static bool IsPlainRevision(string value)
        {
            // A leading dash is rejected so the value cannot be read as an option, and the
            // character whitelist excludes spaces and quotes so the value stays one argument in
            // the unquoted command line; for example, "HEAD~2" and "abc123" pass, while "main
            // branch" fails.
            if (value.StartsWith("-", StringComparison.Ordinal)) return false;
            foreach (char ch in value)
            {
                bool allowed = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                    || ch == '.' || ch == '/' || ch == '_' || ch == '-' || ch == '^' || ch == '~';
                if (!allowed) return false;
            }
            return true;
        }
    }
}

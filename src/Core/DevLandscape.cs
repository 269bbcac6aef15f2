/*
 * Builds a Landscape from one process snapshot by first giving every process a role, then climbing
 * from each current-session activity process through chain-role parents to its topmost such
 * ancestor, and turning each distinct top into a DevGroup over its tree. Groups are built oldest
 * root first; each gets a kind, a managed profile with worker and launcher, a project folder and
 * worktree, an owner, ports and Job details before being classified. Classify must run last
 * because it reads Profile, Launcher, Job, Owner, ProjectPath and Worktree set by the earlier
 * steps. Processes left outside every group are then totalled into labelled helper groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// Works out what the overlapping development processes on this machine are, which are
    /// leftovers, which belong to the current Codex/Claude/terminal sessions, and whether a
    /// process set is safe to close. Everything here is decided from snapshot DATA.
    /// </summary>
    public static class DevLandscape
    {
        /// <summary>
        /// Do not classify a tree as a leftover until its root process has existed at least
        /// this long, since a freshly started process may still be launching.
        /// </summary>
        public static int MinimumLeftoverAgeSeconds = 60;

        /// <summary>
        /// Later steps index land.Roles by pid directly, so every process reached through
        /// VerifiedParent or Tree is expected to be in snap.All and to have a role from the first
        /// loop.
        /// </summary>
        public static Landscape Analyze(ProcessSnapshot snap, List<PortEntry> ports,
            List<WorktreeRef> worktrees, RoleRules rules, JobInspector inspector, LaunchRecords records)
        {
            Landscape land = new Landscape();
            land.Snapshot = snap;

            foreach (ProcInfo p in snap.All)
            {
                ProcRole role = rules.Classify(p);
                land.Roles[p.Pid] = role;
                if (role == ProcRole.Protected) land.Protected.Add(p);
                // Only processes above PID 4 that are in the current session are reported as
                // inaccessible; unreadable processes in other sessions are not listed.
                if (!p.Accessible && p.Pid > 4 && p.SessionId == snap.CurrentSessionId) land.Inaccessible.Add(p);
            }

            // ----- development groups: the topmost ancestor that is itself a part of one -----
            Dictionary<int, ProcInfo> tops = new Dictionary<int, ProcInfo>();
            foreach (ProcInfo p in snap.All)
            {
                // Only activity roles start a group, and the climb below passes only through chain
                // roles, so a group's root is the highest unbroken chain-role ancestor, or the
                // activity process itself.
                if (!RoleRules.IsActivity(land.Roles[p.Pid])) continue;
                if (p.SessionId != snap.CurrentSessionId) continue; // other sessions are left out
                ProcInfo top = p;
                // The seen set stops the climb if parent links loop back to a pid already visited.
                HashSet<int> seen = new HashSet<int> { p.Pid };
                while (true)
                {
                    ProcInfo par = snap.VerifiedParent(top);
                    if (par == null || !seen.Add(par.Pid)) break;
                    // Example: activity A has chain parent B, whose parent C is not a chain role;
                    // the climb stops at C, so B becomes the top.
                    if (!RoleRules.IsChain(land.Roles[par.Pid])) break;
                    top = par;
                }
                // Keyed by pid, so several activity processes under the same top yield a single
                // group.
                tops[top.Pid] = top;
            }

            // Ordering by creation time puts land.Groups in start order, oldest first.
            foreach (ProcInfo root in tops.Values.OrderBy(r => r.CreateFileTime))
            {
                DevGroup g = new DevGroup();
                g.Root = root;
                g.Members = snap.Tree(root);
                foreach (ProcInfo m in g.Members)
                {
                    g.Roles[m.Pid] = land.Roles[m.Pid];
                    // Memory totals are plain sums over the members of the tree.
                    g.PrivateWorkingSet += m.PrivateWorkingSet; g.WorkingSet += m.WorkingSet;
                    g.PrivateCommit += m.PrivateCommit;
                    // GroupMemberPids is used later to keep these processes out of the helper
                    // totals.
                    land.GroupMemberPids.Add(m.Pid);
                }
                // The order of these calls matters: FindProject uses the Worker and Profile set by
                // FindManaged.
                g.Kind = KindOf(g);
                FindManaged(g, snap, rules);
                FindProject(g, snap, worktrees);
                FindOwner(g, snap, land);

                // A null port list leaves g.Ports as it was; otherwise only ports owned by a
                // member pid are kept, sorted by port number.
                if (ports != null)
                    g.Ports = ports.Where(pe => g.Members.Any(m => m.Pid == pe.Pid))
                        .OrderBy(pe => pe.Port).ToList();

                if (g.Managed && inspector != null)
                {
                    g.Job = inspector.Inspect(g.Launcher.Identity, g.Worker.Identity);
                    ResolveJobMembers(g, snap, land, rules);
                }
                // The lease mutex name is the profile's format string filled with the project key,
                // and it is checked only when the format, the project path and the records are all
                // present.
                if (g.Managed && g.Profile.LeaseMutexFormat != null && g.ProjectPath != null && records != null)
                    g.LeaseRecordPresent = records.MutexExists(
                        string.Format(g.Profile.LeaseMutexFormat, ManagedProfile.ProjectKey(g.ProjectPath)));

                Classify(g, snap, land, rules);
                land.Groups.Add(g);
            }

            // ----- helpers: grouped by what they are -----
            var helperGroups = new Dictionary<string, HelperGroup>();
            foreach (ProcInfo p in snap.All)
            {
                // Group members were already counted, so they never appear in a helper group.
                if (land.GroupMemberPids.Contains(p.Pid)) continue;
                ProcRole role = land.Roles[p.Pid];
                string label = null;
                // A helper role supplies its own label; any other current-session process above
                // PID 4 takes its nearest helper ancestor's label with a suffix, e.g. a node.exe
                // under an MCP server is counted as that server's label plus " (started by it)".
                if (RoleRules.IsHelper(role)) label = RoleRules.HelperLabel(role);
                else if (p.SessionId == snap.CurrentSessionId && p.Pid > 4)
                {
                    ProcRole anc = HelperAncestor(p, snap, land);
                    if (anc != ProcRole.None) label = RoleRules.HelperLabel(anc) + " (started by it)";
                    else if (p.NameLower == "node.exe" || p.NameLower == "bun.exe") land.UnclassifiedNode.Add(p);
                }
                // Node or bun processes with no helper ancestor are recorded as unclassified and
                // are not counted here, and anything else without a label is skipped.
                if (label == null) continue;
                HelperGroup h;
                if (!helperGroups.TryGetValue(label, out h))
                    helperGroups[label] = h = new HelperGroup { Label = label };
                h.Count++;
                h.PrivateWorkingSet += p.PrivateWorkingSet; h.WorkingSet += p.WorkingSet;
            }
            // Helper groups are listed largest private working set first.
            land.Helpers = helperGroups.Values.OrderByDescending(h => h.PrivateWorkingSet).ToList();
            return land;
        }

        /// <summary>The nearest ancestor that is recognisably a tool-owned helper.</summary>
        internal static ProcRole HelperAncestor(ProcInfo p, ProcessSnapshot snap, Landscape land)
        {
            // The search starts at the parent, so p's own role never counts, and the seen set ends
            // it on a loop. The nearest match wins: an MCP server under a Claude app returns the
            // MCP server role.
            HashSet<int> seen = new HashSet<int>();
            ProcInfo cur = snap.VerifiedParent(p);
            while (cur != null && seen.Add(cur.Pid))
            {
                ProcRole r = land.Roles[cur.Pid];
                if (r == ProcRole.ClaudeMem || r == ProcRole.McpServer || r == ProcRole.DesktopCommander) return r;
                if (r == ProcRole.CodexApp || r == ProcRole.ClaudeApp) return r;
                cur = snap.VerifiedParent(cur);
            }
            return ProcRole.None;
        }

        /// <summary>
        /// True when any member's role is one of the given roles.
        /// </summary>
        private static bool Has(DevGroup g, params ProcRole[] roles)
        {
            return g.Roles.Values.Any(r => roles.Contains(r));
        }

        /// <summary>
        /// The checks run in priority order, so a tree holding both a preview launcher and a dev
        /// server counts as Preview, and tests beat type checks, which beat builds. A tree matching
        /// none of the checks still reports DevServer.
        /// </summary>
        private static DevKind KindOf(DevGroup g)
        {
            if (Has(g, ProcRole.ManagedPreviewWorker, ProcRole.PreviewLauncher, ProcRole.NpmRunPreview)) return DevKind.Preview;
            if (Has(g, ProcRole.NextDevCli, ProcRole.NextDevServer, ProcRole.ManagedDevWorker,
                ProcRole.DevLauncher, ProcRole.DevEntry, ProcRole.NpmRunDev)) return DevKind.DevServer;
            if (Has(g, ProcRole.Vitest, ProcRole.VitestWorker, ProcRole.NpmTest)) return DevKind.Test;
            if (Has(g, ProcRole.TypeCheck)) return DevKind.TypeCheck;
            if (Has(g, ProcRole.NextBuild)) return DevKind.Build;
            return DevKind.DevServer;
        }

        /// <summary>
        /// FindManaged sets only the Profile and Worker unless the worker's verified parent is in
        /// the same group with the profile's launcher role; otherwise Launcher stays null, which
        /// Classify turns into Uncertain.
        /// </summary>
        private static void FindManaged(DevGroup g, ProcessSnapshot snap, RoleRules rules)
        {
            // The first member that is a managed worker identifies the profile.
            foreach (ProcInfo m in g.Members)
            {
                ManagedProfile prof = rules.ProfileForWorker(g.Roles[m.Pid]);
                if (prof == null) continue;
                g.Profile = prof;
                g.Worker = m;
                ProcInfo par = snap.VerifiedParent(m);
                if (par != null && g.Roles.ContainsKey(par.Pid) && g.Roles[par.Pid] == prof.LauncherRole) g.Launcher = par;
                return;
            }
        }

        /// <summary>
        /// Resolve every Job member id to its verified process, and record the members that a
        /// Job command would take with the launcher but that are either protected, an
        /// intentional helper, running in another Windows session, or not a development program.
        /// </summary>
        private static void ResolveJobMembers(DevGroup g, ProcessSnapshot snap, Landscape land, RoleRules rules)
        {
            // Without a verified Job both JobMembers and JobForeign stay empty.
            if (g.Job == null || !g.Job.Verified) return;
            foreach (int pid in g.Job.ProcessIds)
            {
                ProcInfo target;
                // Job ids with no process in the snapshot are skipped.
                if (!snap.ByPid.TryGetValue(pid, out target)) continue;
                g.JobMembers.Add(target);

                // A Job member outside the landscape's roles is classified on the spot. The checks
                // run protected or helper first, then session, then development program, so each
                // member gets at most one note.
                ProcRole role = land.Roles.ContainsKey(pid) ? land.Roles[pid] : rules.Classify(target);
                if (role == ProcRole.Protected || RoleRules.IsHelper(role))
                    g.JobForeign.Add(target.Name + " PID " + target.Pid + " (protected or an intentional helper)");
                else if (target.SessionId != snap.CurrentSessionId)
                    g.JobForeign.Add(target.Name + " PID " + target.Pid + " (another Windows session)");
                else if (!RoleRules.IsDevelopmentProgram(target, role))
                    g.JobForeign.Add(target.Name + " PID " + target.Pid + " (not a development program)");
            }
        }

        /// <summary>
        /// With a managed worker only its own directory is tried; otherwise NextDevCli, Vitest and
        /// TypeCheck members come first and the root last, and the first non-empty working
        /// directory wins.
        /// </summary>
        private static void FindProject(DevGroup g, ProcessSnapshot snap, List<WorktreeRef> worktrees)
        {
            // A member's own working directory is the strongest signal, with the fallback being
            // read from the managed worker's script path in its command line.
            List<ProcInfo> candidates = new List<ProcInfo>();
            if (g.Worker != null) candidates.Add(g.Worker);
            else
            {
                candidates.AddRange(g.Members.Where(m => g.Roles[m.Pid] == ProcRole.NextDevCli ||
                    g.Roles[m.Pid] == ProcRole.Vitest || g.Roles[m.Pid] == ProcRole.TypeCheck));
                candidates.Add(g.Root);
            }
            foreach (ProcInfo p in candidates)
            {
                string cwd = snap.Cwd(p);
                if (String.IsNullOrEmpty(cwd)) continue;
                g.ProjectPath = PathUtil.Normalize(cwd);
                g.ProjectEvidence = "working directory of " + p.Name + " PID " + p.Pid;
                break;
            }
            if (g.ProjectPath == null && g.Worker != null && g.Profile != null && g.Worker.CommandLine != null)
            {
                // The suffix is searched in a lowercased copy with forward slashes, so the
                // profile's WorkerScriptSuffix has to be written in that form to match. Positions
                // found there are valid in cmd because only case changes.
                string cmd = g.Worker.CommandLine.Replace('\\', '/');
                int index = cmd.ToLowerInvariant().IndexOf(g.Profile.WorkerScriptSuffix, StringComparison.Ordinal);
                if (index > 0)
                {
                    // Example with a suffix of "/run.js" and cmd "\"C:/p/x/run.js\" arg": index is
                    // 7, the quote q is 0, and the substring from 1 with length 6 gives "C:/p/x".
                    // With no quote, q is -1 and the path starts at position 0.
                    int q = cmd.LastIndexOf('"', index);
                    string path = cmd.Substring(q + 1, index - q - 1).Trim();
                    g.ProjectPath = PathUtil.Normalize(path);
                    g.ProjectEvidence = "path of the worker script in the command line";
                }
            }
            if (g.ProjectPath == null || worktrees == null) return;
            // Among the worktrees containing the project path, the one with the longest normalised
            // path wins, so a nested worktree is chosen over its enclosing one.
            g.Worktree = worktrees
                .Where(w => PathUtil.IsInside(g.ProjectPath, w.Path))
                .OrderByDescending(w => (PathUtil.Normalize(w.Path) ?? "").Length)
                .FirstOrDefault();
        }

        private static void FindOwner(DevGroup g, ProcessSnapshot snap, Landscape land)
        {
            // The owner is the root's verified parent, so a root with no verified parent is marked
            // Missing and given a note instead of an owner kind.
            g.Owner = snap.VerifiedParent(g.Root);
            if (g.Owner == null)
            {
                g.OwnerKind = OwnerKind.Missing;
                ProcInfo reused;
                // A parent id that still maps to a process in the snapshot, even though no
                // verified parent was returned, makes the owner ambiguous; Classify then refuses
                // to call the group a leftover.
                if (g.Root.ParentPid > 0 && snap.ByPid.TryGetValue(g.Root.ParentPid, out reused))
                {
                    g.OwnerAmbiguous = true;
                    g.OwnerNote = "Parent id " + g.Root.ParentPid + " belongs to " + reused.Name +
                        ", which appears to have started later than this process. Either the original parent ended and its id was reused, or the clock was adjusted; the two cannot be told apart.";
                }
                else g.OwnerNote = "Parent PID " + g.Root.ParentPid + " is no longer running (no process has that id).";
                return;
            }
            g.OwnerKind = OwnerKind.Other;
            HashSet<int> seen = new HashSet<int>();
            // The walk up from the owner stops at the first Codex, Claude or terminal role, so the
            // nearest one decides; if none is found the kind stays Other.
            for (ProcInfo p = g.Owner; p != null && seen.Add(p.Pid); p = snap.VerifiedParent(p))
            {
                ProcRole r = land.Roles[p.Pid];
                if (r == ProcRole.CodexApp || r == ProcRole.CodexHelper) { g.OwnerKind = OwnerKind.Codex; break; }
                if (r == ProcRole.ClaudeApp) { g.OwnerKind = OwnerKind.Claude; break; }
                if (r == ProcRole.Terminal) { g.OwnerKind = OwnerKind.Terminal; break; }
            }
            g.OwnerNote = "Started by " + g.Owner.Describe() + OwnerSuffix(g.OwnerKind);
        }

        private static string OwnerSuffix(OwnerKind k)
        {
            switch (k)
            {
                case OwnerKind.Codex: return " (a Codex session)";
                case OwnerKind.Claude: return " (a Claude session)";
                case OwnerKind.Terminal: return " (a terminal or editor window)";
                default: return "";
            }
        }

        /// <summary>
        /// Managed groups are judged only on their launcher, owner and Job; an unmanaged group with
        /// a live owner is active; only an unmanaged group without an owner reaches the leftover
        /// checks.
        /// </summary>
        private static void Classify(DevGroup g, ProcessSnapshot snap, Landscape land, RoleRules rules)
        {
            // Managed services have their own, safer rule: the launcher plus an intact
            // kill-on-close job, not a general age/activity inference.
            if (g.Profile != null)
            {
                if (g.Launcher == null)
                {
                    g.Class = GroupClass.Uncertain;
                    g.Reasons.Add("A managed worker is running but its launcher process could not be identified as its parent.");
                    return;
                }
                // Only a verified job with kill-on-close counts as managed. A missing or
                // unverified job leaves the ownership unverified.
                bool managed = g.Job != null && g.Job.Verified && g.Job.KillOnClose;
                // This reason is kept even though the group is still classified as
                // managed-unverified below when its owner is alive.
                if (g.Job != null && g.Job.Verified && !g.Job.KillOnClose)
                    g.Reasons.Add("The launcher's Job Object does not have kill-on-close set.");
                // The command that started the launcher has ended while the launcher is still
                // running; it normally stops its own tree then, so this is not judged leftover.
                if (g.Owner == null)
                {
                    g.Class = GroupClass.Uncertain;
                    g.Reasons.Add("The launcher is still running although the command that started it has ended; the launcher normally stops its tree in that case.");
                    return;
                }
                // This point is reached only with a live owner, so the session is active: it is
                // verified when its job is, and otherwise its ownership could not be checked.
                g.Class = managed ? GroupClass.ActiveManagedVerified : GroupClass.ActiveManagedUnverified;
                // The Job's own reason is added only when the group did not qualify as
                // managed-verified.
                if (!managed && g.Job != null && g.Job.Reason != null) g.Reasons.Add(g.Job.Reason);
                return;
            }

            // An owner that still exists is evidence the session is live: nothing is a
            // leftover even if it is old enough.
            if (g.Owner != null)
            {
                g.Class = GroupClass.ActiveUnmanaged;
                return;
            }

            List<string> failed = new List<string>();
            if (g.OwnerAmbiguous)
                failed.Add("its parent id is in use by a process that appears younger (a reused id or a clock adjustment), so it is not certain that the launching command ended");
            // At least one member must have a development command role.
            if (!g.Roles.Values.Any(RoleRules.IsDevCommand))
                failed.Add("no development, test or build command was recognised in the tree");
            if (g.ProjectPath == null) failed.Add("its project folder could not be established");
            else if (g.Worktree == null)
                failed.Add("its folder (" + PathUtil.Friendly(g.ProjectPath) + ") is not a registered working copy of a configured project");
            // Age is measured from the root's creation to the snapshot time, e.g. a root created
            // 45 seconds before the snapshot fails the 60-second minimum.
            double age = (snap.TakenUtc - g.Root.CreatedUtc).TotalSeconds;
            // An unknown start time is checked first, so no age figure is reported for it.
            if (g.Root.CreateFileTime == 0) failed.Add("its start time is unknown");
            else if (age < MinimumLeftoverAgeSeconds)
                failed.Add("it started less than " + MinimumLeftoverAgeSeconds + " seconds ago and may still be launching");
            // The else-if chain gives each member at most one of the first five notes, but the
            // visible-window check is separate, so one member can add two.
            foreach (ProcInfo m in g.Members)
            {
                ProcRole r = g.Roles[m.Pid];
                if (m.SessionId != snap.CurrentSessionId)
                    failed.Add(m.Name + " PID " + m.Pid + " belongs to another Windows session");
                else if (!m.Accessible || m.CommandLine == null)
                    failed.Add("Windows did not allow inspecting " + m.Name + " PID " + m.Pid);
                else if (r == ProcRole.Protected || RoleRules.IsHelper(r))
                    failed.Add(m.Name + " PID " + m.Pid + " is protected or an intentional helper");
                else if (m.CreateFileTime == 0)
                    failed.Add("the start time of " + m.Name + " PID " + m.Pid + " is unknown");
                else if (!RoleRules.IsDevelopmentProgram(m, r))
                    failed.Add("the tree contains " + m.Name + " PID " + m.Pid + ", which is not recognised as part of a development process tree");
                if (snap.VisibleWindowPids.Contains(m.Pid))
                    failed.Add(m.Name + " PID " + m.Pid + " has a visible window on the desktop, so it may be in use");
            }
            // LeftoverVerified is given only when every check above passed.
            if (failed.Count == 0)
            {
                g.Class = GroupClass.LeftoverVerified;
                g.Reasons.Add("The command that started this " + g.KindLabel.ToLowerInvariant() +
                    " has ended, and every process in its tree was identified.");
            }
            else
            {
                g.Class = GroupClass.Uncertain;
                // Duplicate notes are removed and at most six are joined into the message.
                g.Reasons.Add("Its launching command has ended, but it was not confirmed as leftover because " +
                    String.Join("; ", failed.Distinct().Take(6)) + ".");
            }
        }
    }
}

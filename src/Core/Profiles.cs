/*
 * Decides which role each process plays and which processes are never touched. RoleRules.Build
 * starts from the built-in tables, inserts rules from user reference packs ahead of them, and then
 * adds user-protected names and paths from Settings. Classify checks protection first, then walks
 * Rules in order and returns the first matching rule's role. ManagedProfile describes a known
 * launcher and worker pair and derives a per-project key by hashing the project path. The static
 * predicates sort roles into activities, chain roles, developer commands and helpers for the
 * callers that decide what to follow or stop.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PCHealthCheck.Core {

    /// A rule that assigns a role by image name and, optionally, by command line.
    public sealed class RoleRule {
        /// <summary>
        /// Matched against ProcInfo.NameLower; patterns are unanchored unless they carry their own
        /// ^ and $.
        /// </summary>
        public Regex Name;            // image name
        public Regex Cmd;             // command line, normalised to forward slashes
        public ProcRole Role;
        public RoleRule(string name, string cmd, ProcRole role) {
            // The 250 ms timeout makes a slow match throw RegexMatchTimeoutException, which
            // Classify catches and then skips the rule. An invalid pattern throws
            // ArgumentException from here.
            Name = new Regex(name, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
            // A null cmd means the image name alone decides, even when no command line was read.
            Cmd = cmd == null ? null : new Regex(cmd, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
            Role = role;
        }
    }

    /// A recognised development program: how it starts and what it hangs off.
    public sealed class ManagedProfile {
        public string Id;
        public string Label;
        public string KindLabel;
        public DevKind Kind;
        public ProcRole LauncherRole;
        public ProcRole WorkerRole;
        public string StopEventFormat;
        public string LeaseMutexFormat;
        public string WorkerScriptSuffix;
        public string StopCommandHint;
        public string PackId;

        /// The per-project key: the project path, uppercased (ordinal), as UTF-8, SHA256,
        /// hex uppercase.
        public static string ProjectKey(string projectPath) {
            // Uppercasing makes c:\proj and C:\Proj give the same key. Slashes are not normalised,
            // though, so C:/proj gets a different key. A null path throws.
            using (var sha = SHA256.Create()) {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(projectPath.ToUpperInvariant()));
                var sb = new StringBuilder();
                // Two uppercase hex digits per byte, so the 32-byte hash becomes 64 characters.
                foreach (var x in hash) sb.Append(x.ToString("X2"));
                return sb.ToString();
            }
        }
    }

    public sealed class RoleRules {
        public List<RoleRule> Rules = new List<RoleRule>();
        public List<ManagedProfile> Profiles = new List<ManagedProfile>();
        public List<Regex> ProtectedNames = new List<Regex>();
        public List<Regex> ProtectedPaths = new List<Regex>();
        /// <summary>
        /// Count of pack rules inserted so far. It is the insert position for the next one, so pack
        /// rules keep their own order and stay ahead of every built-in rule.
        /// </summary>
        int packRuleCount;

        /// Built-in rules plus whatever the validated user references add. Pack rules go in
        /// ahead of the built-ins so a reference can refine a classification.
        public static RoleRules Build(ReferenceStore packs, Settings settings) {
            // Order matters: defaults first, then packs inserted in front of the defaults, then
            // user protections added alongside the built-in ones.
            var rr = Default();
            if (packs != null) foreach (var p in packs.Packs) rr.AddPack(p);
            if (settings != null) rr.AddProtected(settings.ProtectedNames, settings.ProtectedPaths);
            return rr;
        }

        /// Roles a pack is allowed to assign.
        public static bool PackMayAssign(ProcRole role) {
            switch (role) {
                case ProcRole.NpmRunDev:
                case ProcRole.NpmRunPreview:
                case ProcRole.NpmTest:
                case ProcRole.NpmOther:
                case ProcRole.UserProgram:
                case ProcRole.NextServer:
                case ProcRole.CommandWrapper:
                case ProcRole.Shell:
                case ProcRole.Terminal:
                    return true;
                default:
                    return false;
            }
        }

        public void AddPack(CleanupReference pack) {
            foreach (var r in pack.ProcessRules)
                Rules.Insert(packRuleCount++, new RoleRule(r.Name, r.CommandLine, r.Role));
            // Default adds no profiles, so Profiles holds only pack launchers, in pack order.
            // Profile and ProfileForWorker return the first match.
            Profiles.AddRange(pack.Launchers);
        }

        public void AddProtected(IEnumerable<string> names, IEnumerable<string> paths) {
            // User entries are trimmed and escaped, so they match literally as case-insensitive
            // substrings: "my.app" matches "my.app.exe" but not "myxapp". Blank entries are
            // skipped. Unlike RoleRule, these have no match timeout.
            if (names != null) foreach (var n in names)
                    if (!string.IsNullOrWhiteSpace(n))
                        ProtectedNames.Add(new Regex(Regex.Escape(n.Trim()), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            if (paths != null) foreach (var p in paths)
                    if (!string.IsNullOrWhiteSpace(p))
                        ProtectedPaths.Add(new Regex(Regex.Escape(p.Trim()), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        public static RoleRules Default() {
            RoleRules r = new RoleRules();

            // protected, by name (regex substrings) and by path
            foreach (string n in new[] { "techloq", "windowsfilteragent", "anydesk", "teamviewer", "rustdesk",
                    "pcloud", "onedrive", "dropbox", "googledrive", "msmpeng", "securityhealth", "nissrv",
                    "defender", "smartscreen", "spoolsv", "printfilterpipelinesvc" })
                r.ProtectedNames.Add(new Regex(n, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            // Each C# string such as "\\\\anydesk\\\\" is the regex \\anydesk\\, which matches the
            // literal text \anydesk\ anywhere in the image path.
            foreach (string p in new[] { "\\\\techloq", "\\\\anydesk\\\\", "\\\\teamviewer\\\\", "\\\\pcloud", "\\\\microsoft onedrive\\\\", "\\\\onedrive\\\\", "\\\\dropbox\\\\", "\\\\google\\\\drive" })
                r.ProtectedPaths.Add(new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

            // Rules match in order, so the specific node/bun rows come before the general ones.
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/next/dist/bin/next""?\s+dev(\s|$)", ProcRole.NextDevCli));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/next/dist/bin/next""?\s+build(\s|$)", ProcRole.NextBuild));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/next/dist/bin/next""?\s+start(\s|$)", ProcRole.NextStart));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/next/dist/server/lib/start-server\.js", ProcRole.NextDevServer));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/next/dist/", ProcRole.NextWorker));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/vitest/(vitest\.mjs|dist/cli)", ProcRole.Vitest));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"(/vitest/(dist/workers|dist/worker|suppress-warnings\.cjs)|/tinypool/)", ProcRole.VitestWorker));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"/typescript/(bin/tsc|lib/tsc\.js)", ProcRole.TypeCheck));
            // "npm-cli.js run dev" gives NpmRunDev. "npm-cli.js test", "t" or "run test:unit" give
            // NpmTest through run\s+test\S*. Both must come before the general npm-cli row further
            // down.
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"npm-cli\.js""?\s+run\s+dev(\s|$)", ProcRole.NpmRunDev));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"npm-cli\.js""?\s+(test|t|run\s+test\S*)(\s|$)", ProcRole.NpmTest));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"claude-mem", ProcRole.ClaudeMem));
            r.Rules.Add(new RoleRule(@"^(node|cmd)\.exe$", @"desktop-commander", ProcRole.DesktopCommander));
            // Catches common MCP launch forms, for example an npx command line containing
            // @modelcontextprotocol/server-filesystem, or a name ending in -mcp followed by a
            // space.
            r.Rules.Add(new RoleRule(@"^(node|cmd|bun|python|uv|uvx)\.exe$", @"(@modelcontextprotocol/|mcp-[\w-]*server|[-_@/]mcp([""\s@]|$)|[-_]mcp/|/mcp\.js|/mcp/(cli|dist|server|index)|server\.bundle\.mjs|_mcp\.cmd)", ProcRole.McpServer));
            r.Rules.Add(new RoleRule(@"^(node|bun)\.exe$", @"(npm-cli|npx-cli)\.js", ProcRole.NpmOther));
            r.Rules.Add(new RoleRule(@"^(codex|chatgpt)\.exe$", null, ProcRole.CodexApp));
            // The name pattern "." accepts any non-empty name, so here only the command line
            // decides.
            r.Rules.Add(new RoleRule(@".", @"/windowsapps/openai\.codex", ProcRole.CodexHelper));
            r.Rules.Add(new RoleRule(@"^(node_repl|codex-.*)\.exe$", null, ProcRole.CodexHelper));
            r.Rules.Add(new RoleRule(@"^claude\.exe$", null, ProcRole.ClaudeApp));
            // Needs whitespace on both sides of /c, so "cmd.exe /c npm run dev" is a wrapper. A
            // cmd.exe without it falls through to Shell on the next row.
            r.Rules.Add(new RoleRule(@"^cmd\.exe$", @"\s/c\s", ProcRole.CommandWrapper));
            r.Rules.Add(new RoleRule(@"^cmd\.exe$", null, ProcRole.Shell));
            r.Rules.Add(new RoleRule(@"^(powershell|pwsh)\.exe$", null, ProcRole.Shell));
            r.Rules.Add(new RoleRule(@"^(windowsterminal|openconsole|conhost|explorer|code|cursor|wezterm-gui|alacritty)\.exe$", null, ProcRole.Terminal));
            return r;
        }

        public bool IsProtectedName(string name) {
            // A null or empty name is never protected by name; Classify can still protect it by
            // path.
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var re in ProtectedNames) if (re.IsMatch(name)) return true;
            return false;
        }

        /// <summary>
        /// Names match as substrings, so "onedrive" also covers "OneDrive.Sync.Service.exe". Paths
        /// are tested only when ImagePath is known.
        /// </summary>
        public bool IsProtected(ProcInfo p) {
            if (IsProtectedName(p.Name)) return true;
            if (!string.IsNullOrEmpty(p.ImagePath))
                foreach (var pre in ProtectedPaths) if (pre.IsMatch(p.ImagePath)) return true;
            return false;
        }

        /// Classifies a process. Protected wins over every other match.
        public ProcRole Classify(ProcInfo p) {
            // Protection is checked before any role rule, so a pack rule cannot reclassify a
            // protected process.
            if (IsProtected(p)) return ProcRole.Protected;
            foreach (var rule in Rules) {
                try {
                    // When CommandLine is null, every rule with a command-line pattern is skipped.
                    // A node.exe with no readable command line therefore ends as None, and a
                    // cmd.exe ends as Shell.
                    if (!rule.Name.IsMatch(p.NameLower)) continue;
                    if (rule.Cmd == null) return rule.Role;
                    if (p.CommandLine != null && rule.Cmd.IsMatch(p.CmdNorm)) return rule.Role;
                } catch (RegexMatchTimeoutException) {
                    // a rule that cannot decide in time decides nothing: move on
                }
            }
            // Reached when nothing matched or every matching rule timed out.
            return ProcRole.None;
        }

        /// <summary>
        /// Returns the first profile whose worker has this role, or null.
        /// </summary>
        public ManagedProfile ProfileForWorker(ProcRole role) {
            foreach (var p in Profiles) if (p.WorkerRole == role) return p;
            return null;
        }

        public ManagedProfile Profile(string id) {
            foreach (var p in Profiles) if (p.Id == id) return p;
            return null;
        }

        /// True for roles that are themselves a development activity.
        public static bool IsActivity(ProcRole r) {
            switch (r) {
                case ProcRole.NextDevCli:
                case ProcRole.NextBuild:
                case ProcRole.Vitest:
                case ProcRole.TypeCheck:
                case ProcRole.ManagedDevWorker:
                case ProcRole.ManagedPreviewWorker:
                case ProcRole.DevEntry:
                case ProcRole.NpmRunDev:
                case ProcRole.NpmRunPreview:
                    return true;
                default:
                    return false;
            }
        }

        /// The activities themselves, plus the tooling, wrappers and terminals that sit
        /// between an activity and the process that owns it.
        public static bool IsChain(ProcRole r) {
            // Any activity counts, plus the listed wrapper, tooling and worker roles.
            if (IsActivity(r)) return true;
            switch (r) {
                case ProcRole.NpmTest:
                case ProcRole.NpmOther:
                case ProcRole.NextServer:
                case ProcRole.CommandWrapper:
                case ProcRole.Shell:
                case ProcRole.Terminal:
                case ProcRole.NextWorker:
                case ProcRole.VitestWorker:
                    return true;
                default:
                    return false;
            }
        }

        /// Roles that name a program the developer wrote and ran, rather than the tooling
        /// around it.
        public static bool IsDevCommand(ProcRole r) {
            switch (r) {
                case ProcRole.NextDevCli:
                case ProcRole.NextBuild:
                case ProcRole.Vitest:
                case ProcRole.TypeCheck:
                case ProcRole.ManagedDevWorker:
                case ProcRole.ManagedPreviewWorker:
                case ProcRole.DevEntry:
                case ProcRole.NpmRunDev:
                case ProcRole.NpmRunPreview:
                case ProcRole.NpmTest:
                    return true;
                default:
                    return false;
            }
        }

        /// True for chain roles other than terminals and editors, console hosts, and unclassified
        /// node, bun, esbuild or git processes.
        public static bool IsDevelopmentProgram(ProcInfo p, ProcRole role) {
            // Of the terminals, only conhost.exe and openconsole.exe count, so Windows Terminal,
            // Explorer and editors do not. For example, an unclassified node.exe gives true, while
            // an unclassified python.exe and any helper role give false.
            string name = p.NameLower;
            if (role == ProcRole.Terminal) return name == "conhost.exe" || name == "openconsole.exe";
            if (IsChain(role)) return true;
            return role == ProcRole.None && (name == "node.exe" || name == "bun.exe"
                || name == "esbuild.exe" || name == "git.exe");
        }

        // roles handled by the helper remover, not by chain-following
        public static bool IsHelper(ProcRole r) {
            // The helper roles and the chain roles share no member.
            switch (r) {
                case ProcRole.CodexApp: case ProcRole.CodexHelper:
                case ProcRole.ClaudeApp: case ProcRole.ClaudeMem: case ProcRole.McpServer: case ProcRole.DesktopCommander:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Roles outside the helper set fall back to their enum name.
        /// </summary>
        public static string HelperLabel(ProcRole r) {
            switch (r) {
                case ProcRole.CodexApp: return "Codex / ChatGPT app";
                case ProcRole.CodexHelper: return "Codex runtime helpers";
                case ProcRole.ClaudeApp: return "Claude app";
                case ProcRole.ClaudeMem: return "Claude-mem background daemon";
                case ProcRole.McpServer: return "MCP servers";
                case ProcRole.DesktopCommander: return "Desktop Commander";
                default: return r.ToString();
            }
        }
    }
}

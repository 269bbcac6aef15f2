/*
 * Provides the two dialogs opened from the main window, plus a shared base that gives both the
 * same look, DPI scaling and minimum size. FixesForm lists the actions from a scan in a checked
 * list and shows each one's steps beside it. It runs the ticked set on a worker thread through
 * Engine.RunActions, streaming progress lines into the same text box. While that runs, the
 * non-null CancellationTokenSource acts as a busy flag that every handler checks. HistoryForm
 * reads the history entries once, splits them into measured checks and other records, and loads a
 * record's stored JSON only when its row is selected. A third tab is a text page built from
 * imported notes and verified shutdown tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PCHealthCheck.Core;

namespace PCHealthCheck.App {
    // A resizable window without a taskbar button, centred over its owner.
    internal abstract class DialogBase : Form {
        /// <summary>
        /// Sizes are given in 96-DPI units, and AutoScaleMode.Dpi rescales them for the actual
        /// screen.
        /// </summary>
        protected DialogBase(string title, int width, int height) {
            Text = title; Font = Theme.Base; BackColor = Theme.Window; ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(width, height);
            // The minimum size is capped at 760x520, so a 1120x720 dialog can shrink to 760x520,
            // while a 600x400 dialog could not shrink at all.
            MinimumSize = new Size(Math.Min(width, 760), Math.Min(height, 520));
            ShowInTaskbar = false; MinimizeBox = false; ShowIcon = false;
        }
        /// <summary>
        /// Routes a design pixel value through Theme.Scale for this form, for sizes applied after
        /// the form is shown, such as splitter distances and margins.
        /// </summary>
        protected int S(int px) { return Theme.Scale(this, px); }
    }

    // --------------------------------------------------------------- fixes ---
    internal sealed class FixesForm : DialogBase {
        private readonly Engine engine;
        /// <summary>
        /// Sorted once in the constructor; list item i always corresponds to actions[i], and
        /// Selected, ShowDetail and the tick links depend on that.
        /// </summary>
        private readonly List<ProposedAction> actions;
        private readonly CheckedListBox list;
        private readonly TextBox detail;
        private readonly Label note, state;
        private readonly Button apply, close, cancel;
        /// <summary>
        /// Non-null only while Run is in progress; handlers use it to refuse ticking, detail
        /// changes, state updates and closing.
        /// </summary>
        private CancellationTokenSource running;
        /// <summary>
        /// Set when the engine returned results or threw, meaning something on the PC may have
        /// changed since the scan.
        /// </summary>
        public bool Applied { get; private set; }

        /// <summary>
        /// In the sort key, StopsProcesses is tested first, so an action that both stops processes
        /// and is a rollback sorts with the stops (key 2); ties are broken alphabetically by title.
        /// </summary>
        public FixesForm(Engine engine, ScanResult scan) : base("Review available fixes", 1120, 720) {
            this.engine = engine;
            // Ordinary fixes first, then rollbacks; anything that stops a program last.
            actions = scan.AllActions()
                .OrderBy(a => a.StopsProcesses ? 2 : a.RepairId == WorktreeRepair.RollbackId ? 1 : 0)
                .ThenBy(a => a.Title).ToList();

            Label top = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(16, 12, 16, 0), ForeColor = Theme.Muted,
                Text = "These are the only actions this version can perform. Nothing is selected for you. Tick what you want, read the exact steps on the right, then approve the whole set once. Each action re-checks its target immediately before acting and refuses if anything changed." };

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Theme.Card };
            note = new Label { Location = new Point(16, 10), AutoSize = false, Size = new Size(1080, 34), ForeColor = Theme.Attention, Font = Theme.Small };
            state = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 3, 18, 0) };
            var tools = new FlowLayoutPanel { Location = new Point(16, 52), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Card };
            var allFiles = new LinkLabel { Text = "Tick all file repairs", AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.Accent, Margin = new Padding(0, 3, 14, 0) };
            var none = new LinkLabel { Text = "Clear all ticks", AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.Accent, Margin = new Padding(0, 3, 0, 0) };
            tools.Controls.AddRange(new Control[] { state, allFiles, none });
            apply = Theme.MakeButton("Approve and apply", true);
            close = Theme.MakeButton("Close", false);
            // Hidden until Run starts and hidden again when it ends.
            cancel = Theme.MakeButton("Cancel remaining", false); cancel.Visible = false;
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, BackColor = Theme.Card };
            // With RightToLeft flow, the first control added sits rightmost, giving Close at the
            // edge, then Apply, then Cancel.
            buttons.Controls.AddRange(new Control[] { close, apply, cancel });
            bottom.Controls.AddRange(new Control[] { note, tools, buttons });
            // Runs on every layout pass to keep the auto-sized button row flush with the
            // bottom-right corner, for example when the apply text grows to include the selected
            // count.
            bottom.Layout += delegate { buttons.Location = new Point(bottom.ClientSize.Width - buttons.Width - S(12), bottom.ClientSize.Height - buttons.Height - S(12)); };

            allFiles.LinkClicked += delegate {
                if (running != null) { return; }
                // Ticks only file repairs (ApplyId), leaving rollbacks and process stops unticked.
                for (int i = 0; i < actions.Count; i++) { if (actions[i].RepairId == WorktreeRepair.ApplyId) { list.SetItemChecked(i, true); } }
                // SetItemChecked also raises ItemCheck, which queues another UpdateState; the
                // direct call refreshes the counts immediately.
                UpdateState();
            };
            none.LinkClicked += delegate {
                if (running != null) { return; }
                for (int i = 0; i < actions.Count; i++) { list.SetItemChecked(i, false); }
                UpdateState();
            };
            // The link is pointless when no file repair is on offer.
            allFiles.Visible = actions.Any(a => a.RepairId == WorktreeRepair.ApplyId);

            SplitContainer split = new SplitContainer {
                Dock = DockStyle.Fill, SplitterDistance = 400, Panel1MinSize = 240,
                FixedPanel = FixedPanel.Panel1, BackColor = Theme.Window
            };
            // With CheckOnClick off, a first click only selects the item so its details can be
            // read before it is ticked.
            list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = false, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, HorizontalScrollbar = true };
            // Items are added in the order of actions so the index mapping holds; text gets a kind
            // prefix and is shortened to 44 characters.
            foreach (ProposedAction action in actions) { list.Items.Add(Kind(action) + Middle(action.ShortLabel ?? action.Title, 44), false); }
            detail = Theme.MakeDetailBox(); detail.Dock = DockStyle.Fill;
            split.Panel1.Padding = new Padding(16, 4, 6, 8); split.Panel2.Padding = new Padding(6, 4, 16, 8);
            split.Panel1.Controls.Add(list); split.Panel2.Controls.Add(detail);
            // The Fill control is added first, so the docked top label and bottom panel claim
            // their edges before it takes the remaining space.
            Controls.Add(split); Controls.Add(bottom); Controls.Add(top);

            list.SelectedIndexChanged += delegate { ShowDetail(); };
            // ItemCheck fires before the check state changes, so UpdateState is deferred with
            // BeginInvoke until CheckedIndices includes the new tick or untick.
            list.ItemCheck += delegate { BeginInvoke(new Action(UpdateState)); };
            apply.Click += delegate { Run(); };
            close.Click += delegate { Close(); };
            // Cancelling asks the engine to stop; per the message shown on close, the action
            // already running is allowed to finish. The button is disabled so the request is made
            // once.
            cancel.Click += delegate { if (running != null) { running.Cancel(); cancel.Enabled = false; } };
            // Closing is refused while a run is active, so the form and its text box stay alive
            // for the progress callbacks.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (running != null) { e.Cancel = true; state.Text = "Please wait - an action is running. Use \"Cancel remaining\" to stop after the current one."; }
            };
            // The splitter is rescaled here, after DPI scaling has taken effect, and the first
            // action is selected so its details show at once.
            Shown += delegate { split.SplitterDistance = S(400); if (list.Items.Count > 0 && list.SelectedIndex < 0) { list.SelectedIndex = 0; } UpdateState(); ActiveControl = list; };
        }

        /// <summary>
        /// Keeps the start and the last 13 characters. For example, a 60-character text with max 44
        /// becomes 28 leading characters, "...", and 13 trailing characters, 44 in all. Text at or
        /// under max is returned unchanged.
        /// </summary>
        private static string Middle(string text, int max) {
            if (text.Length <= max) { return text; }
            int tail = 13;
            return text.Substring(0, max - tail - 3) + "..." + text.Substring(text.Length - tail);
        }
        /// <summary>
        /// Uses the same precedence as the sort key, so the prefix matches the group an item was
        /// sorted into.
        /// </summary>
        private static string Kind(ProposedAction a) {
            if (a.StopsProcesses) { return "[Stop]  "; }
            if (a.RepairId == WorktreeRepair.RollbackId) { return "[Roll back]  "; }
            return "[File repair]  ";
        }

        /// <summary>
        /// Sets the selection and refreshes the detail and state directly, without relying on the
        /// selection event.
        /// </summary>
        public void SelectFirst() { if (list.Items.Count > 0) { list.SelectedIndex = 0; } ShowDetail(); UpdateState(); }

        private void ShowDetail() {
            int index = list.SelectedIndex;
            // Ignored during a run because the detail box is then showing the progress log.
            if (index < 0 || index >= actions.Count || running != null) { return; }
            ProposedAction a = actions[index];
            // The underline matches the title length up to 90 characters; the whole text is
            // soft-wrapped at 92 columns and converted to CRLF for the TextBox.
            detail.Text = Theme.CrLf(Theme.SoftWrap(a.Title + "\n" + new string('=', Math.Min(90, a.Title.Length)) + "\n\n"
                + (a.Warning != null ? "NOTE: " + a.Warning + "\n\n" : "") + a.Description, 92));
        }

        private List<ProposedAction> Selected() {
            List<ProposedAction> chosen = new List<ProposedAction>();
            // CheckedIndices is in ascending index order, so actions run in the order they are
            // displayed.
            foreach (int i in list.CheckedIndices) { chosen.Add(actions[i]); }
            return chosen;
        }

        private void UpdateState() {
            // Skipped during a run so the buttons and messages set by Run are not overwritten.
            if (running != null) { return; }
            List<ProposedAction> chosen = Selected();
            int risky = chosen.Count(a => a.StopsProcesses);
            apply.Enabled = chosen.Count > 0;
            apply.Text = chosen.Count > 0 ? "Approve and apply " + chosen.Count + " selected" : "Approve and apply";
            state.Text = actions.Count + " available, " + chosen.Count + " selected.";
            // A warning about stopping processes takes priority over the backup note; with nothing
            // ticked the note is empty.
            note.Text = risky > 0
                ? "You selected " + risky + " action(s) that stop running processes. Stopping a process cannot be undone: there is no way to bring back what it had in memory."
                : chosen.Count > 0 ? "File repairs are backed up first and can be rolled back from this window later." : "";
        }

        /// <summary>
        /// Runs one approved batch. The list and apply button are disabled first and are not
        /// enabled again afterwards, so only Close is restored and a window applies one batch.
        /// </summary>
        private async void Run() {
            List<ProposedAction> selected = Selected();
            if (selected.Count == 0 || running != null) { return; }
            // A local reference is kept so the source created here is the one disposed,
            // independent of the field.
            CancellationTokenSource local = new CancellationTokenSource();
            running = local;
            CancellationToken token = local.Token;
            apply.Enabled = false; close.Enabled = false; list.Enabled = false;
            cancel.Visible = true; cancel.Enabled = true;
            StringBuilder log = new StringBuilder("Applying " + selected.Count + " approved action(s)...\n\n");
            detail.Text = Theme.CrLf(log.ToString());
            // Progress<T> is created on the UI thread and posts each report back to it, so the
            // lambda can update the text box while the engine runs elsewhere.
            Progress<string> report = new Progress<string>(delegate(string line) {
                log.AppendLine(line); detail.Text = Theme.CrLf(log.ToString()); detail.SelectionStart = detail.TextLength; detail.ScrollToCaret();
            });
            List<ActionResult> results = null;
            Exception failure = null;
            try {
                // Task.Run keeps the window responsive; an exception from RunActions surfaces at
                // the await and is caught below.
                results = await Task.Run(() => engine.RunActions(selected, report, token));
            } catch (Exception ex) {
                failure = ex;
                log.AppendLine("Stopped with an error: " + ex.Message);
            }
            local.Dispose(); running = null;
            cancel.Visible = false; close.Enabled = true;
            // results stays null both when the engine returned null and when it threw; in either
            // case no result count is shown. After an error some actions may already have run, so
            // Applied is set and closing the window runs the check again.
            if (failure != null) {
                Applied = true;
                log.AppendLine("Some approved actions may already have been applied. Close this window to run the check again and see the current state.");
                state.Text = "Stopped with an error. Closing this window runs the check again.";
            } else if (results == null) {
                log.AppendLine("Nothing was done: another operation is still running.");
                state.Text = "Nothing was done.";
            } else {
                Applied = true;
                // Only the Success outcome counts; every other outcome is counted as not
                // succeeded, e.g. 3 of 5.
                int ok = results.Count(r => r.Outcome == ActionOutcome.Success);
                log.AppendLine();
                log.AppendLine("RESULT: " + ok + " of " + results.Count + " succeeded" + (ok < results.Count ? "; the others are listed above with what did and did not happen." : "."));
                log.AppendLine("Close this window to run the check again and see the current state.");
                state.Text = ok + " of " + results.Count + " succeeded. Closing this window runs the check again.";
                note.Text = "";
            }
            detail.Text = Theme.CrLf(log.ToString()); detail.SelectionStart = detail.TextLength; detail.ScrollToCaret();
            apply.Text = "Applied";
        }
    }

    // ------------------------------------------------------------- history ---
    internal sealed class HistoryForm : DialogBase {
        private readonly Engine engine;
        private readonly ListView scans, records;
        private readonly TextBox scanDetail, recordDetail;
        /// <summary>
        /// Read once when the dialog opens; the lists do not refresh while it stays open.
        /// </summary>
        private List<HistoryEntry> entries;

        public HistoryForm(Engine engine) : base("Previous results", 1160, 720) {
            this.engine = engine;
            entries = engine.History.Entries();
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };

            // First tab: measured checks only, with the memory figures in columns so no figure is ever
            // attached to the wrong line.
            TabPage checksPage = new TabPage("Checks and memory comparison") { BackColor = Theme.Window, Padding = new Padding(10) };
            scans = MakeList();
            foreach (string column in new string[] { "When (Brussels)", "Result", "Attention", "Unverified", "Available", "Committed", "Commit limit", "Nonpaged pool", "Paged pool", "Uptime", "Dev activity" }) {
                // Columns whose names start with "When" get 150 pixels, Result gets 300, and all
                // others get 96.
                scans.Columns.Add(column, column.StartsWith("When") ? 150 : column == "Result" ? 300 : 96);
            }
            // Ends up as the first scan, in entry order, that has a memory sample, because a null
            // Memory leaves it null for the next entry. Uptime is marked relative to that
            // reference.
            MemorySample compareTo = null;
            foreach (HistoryEntry entry in entries.Where(e => e.Kind == "scan")) {
                MemorySample m = entry.Memory;
                if (compareTo == null) { compareTo = m; }
                ListViewItem item = new ListViewItem(TimeUtil.Display(entry.TimeUtc)) { Tag = entry };
                item.SubItems.Add((entry.Cancelled ? "(cancelled) " : "") + entry.Headline); item.SubItems.Add(entry.Attention.ToString()); item.SubItems.Add(entry.Unknown.ToString());
                // Rows without a usable sample (no sample, or TotalPhysical of zero) fill only the
                // first four columns and leave the memory columns blank.
                if (m != null && m.TotalPhysical > 0) {
                    item.SubItems.Add(Fmt.Gb(m.AvailablePhysical)); item.SubItems.Add(Fmt.Gb(m.CommitTotal)); item.SubItems.Add(Fmt.Gb(m.CommitLimit));
                    item.SubItems.Add(Fmt.Bytes(m.KernelNonpaged)); item.SubItems.Add(Fmt.Bytes(m.KernelPaged));
                    // A star is added when the sample is not from the same boot as the reference;
                    // the reference row itself never gets one.
                    item.SubItems.Add(TimeUtil.Span(TimeSpan.FromSeconds(m.UptimeSeconds)) + (compareTo != null && !m.SameBoot(compareTo) ? " *" : ""));
                    item.SubItems.Add(m.DevActivityHeavy ? "heavy (" + Fmt.Bytes(m.DevActivityBytes) + ")" : Fmt.Bytes(m.DevActivityBytes));
                }
                scans.Items.Add(item);
            }
            scanDetail = Theme.MakeDetailBox();
            SplitContainer checksSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 280 };
            Label figureNote = new Label {
                Dock = DockStyle.Bottom, Height = 40, ForeColor = Theme.Muted, Font = Theme.Small,
                Text = "All figures were measured by this tool at the time shown. * = measured before a restart (a different start-up session). A lower figure after a restart does not show that a problem is fixed; one high figure does not show a leak."
            };
            scans.Dock = DockStyle.Fill; scanDetail.Dock = DockStyle.Fill;
            // Scans is added first, so the bottom-docked note takes its strip before the list
            // fills the rest.
            checksSplit.Panel1.Controls.Add(scans); checksSplit.Panel1.Controls.Add(figureNote); checksSplit.Panel2.Controls.Add(scanDetail);
            checksPage.Controls.Add(checksSplit);

            TabPage recordsPage = new TabPage("Observations and applied fixes") { BackColor = Theme.Window, Padding = new Padding(10) };
            records = MakeList();
            records.Columns.Add("When (Brussels)", 150); records.Columns.Add("Kind", 160); records.Columns.Add("Result", 700);
            // Every non-scan entry lands here; only "observation" is labelled as a memory
            // observation, and any other kind is shown as applied fixes.
            foreach (HistoryEntry entry in entries.Where(e => e.Kind != "scan")) {
                ListViewItem item = new ListViewItem(TimeUtil.Display(entry.TimeUtc)) { Tag = entry };
                item.SubItems.Add(entry.Kind == "observation" ? "Memory observation" : "Applied fixes");
                item.SubItems.Add(entry.Headline);
                records.Items.Add(item);
            }
            recordDetail = Theme.MakeDetailBox();
            SplitContainer recordsSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 220 };
            records.Dock = DockStyle.Fill; recordDetail.Dock = DockStyle.Fill;
            recordsSplit.Panel1.Controls.Add(records); recordsSplit.Panel2.Controls.Add(recordDetail);
            recordsPage.Controls.Add(recordsSplit);

            TabPage pastPage = new TabPage("Imported earlier observations") { BackColor = Theme.Window, Padding = new Padding(10) };
            TextBox pastDetail = Theme.MakeDetailBox();
            pastDetail.Dock = DockStyle.Fill; pastDetail.WordWrap = true; pastDetail.ScrollBars = ScrollBars.Vertical;
            StringBuilder past = new StringBuilder();
            past.AppendLine("IMPORTED OBSERVATIONS - NOT MEASURED BY THIS TOOL");
            past.AppendLine("Notes from before this tool was used, if any were added on this PC. They are background only: they are never");
            past.AppendLine("used to decide a result and never appear in the measured comparison on the first tab.");
            past.AppendLine();
            List<ImportedNote> notes = HistoryStore.ImportedNotes(engine.Paths.ImportedNotesFile);
            // An empty list still gets an explicit line so the section never looks broken.
            if (notes.Count == 0) { past.AppendLine("  None on this PC."); past.AppendLine(); }
            foreach (ImportedNote note in notes) {
                past.AppendLine("[" + note.Date + "]  " + note.Text);
                past.AppendLine("      Source: " + note.Source); past.AppendLine();
            }
            List<ShutdownTestRecord> tests = engine.History.ShutdownTests();
            past.AppendLine("SHUTDOWN BEHAVIOUR VERIFIED BY THIS TOOL (measured, not imported)");
            if (tests.Count == 0) {
                past.AppendLine("  None yet. A record is added when a managed session is stopped through this tool and its exit is verified.");
            }
            foreach (ShutdownTestRecord test in tests) {
                past.AppendLine("  " + TimeUtil.Display(test.TestedUtc) + "  " + test.ProfileId + "  " + test.Method
                    + "  " + PathUtil.Friendly(test.Project) + "  (PC Health Check " + test.AppVersion + ")");
            }
            pastDetail.Text = Theme.CrLf(past.ToString());
            pastPage.Controls.Add(pastDetail);

            tabs.TabPages.AddRange(new TabPage[] { checksPage, recordsPage, pastPage });
            // Right-to-left flow puts Close, the first added, at the right edge.
            FlowLayoutPanel foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 10, 12, 8), BackColor = Theme.Card };
            Button close = Theme.MakeButton("Close", true);
            Button openReports = Theme.MakeButton("Open exported reports folder", false);
            Button openData = Theme.MakeButton("Open history folder", false);
            foot.Controls.AddRange(new Control[] { close, openReports, openData });
            close.Click += delegate { Close(); };
            openReports.Click += delegate { OpenFolder(engine.Paths.DefaultExportDir); };
            openData.Click += delegate { OpenFolder(engine.Paths.HistoryDir); };
            Controls.Add(tabs); Controls.Add(foot);

            scans.SelectedIndexChanged += delegate { ShowScan(); };
            records.SelectedIndexChanged += delegate { ShowRecord(); };
            Shown += delegate {
                checksSplit.SplitterDistance = S(280);
                recordsSplit.SplitterDistance = S(220);
                // Selecting the first row raises SelectedIndexChanged, which fills the detail pane
                // through ShowScan.
                if (scans.Items.Count > 0) { scans.Items[0].Selected = true; } else { scanDetail.Text = "No checks have been saved yet."; }
                if (records.Items.Count > 0) { records.Items[0].Selected = true; } else { recordDetail.Text = "No memory observations or applied fixes have been saved yet."; }
            };
        }

        private static ListView MakeList() {
            return new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = false, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// Creates the folder first so Explorer can open it even before anything has been written
        /// there; any failure is only logged.
        /// </summary>
        private static void OpenFolder(string path) {
            try { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("Folder could not be opened: " + ex.Message); }
        }

        /// <summary>
        /// Loads the stored JSON for the selected check and lists its findings grouped by status in
        /// the order attention, unknown, ok, info. Findings whose status is none of these four are
        /// not shown.
        /// </summary>
        private void ShowScan() {
            if (scans.SelectedItems.Count == 0) { return; }
            HistoryEntry entry = (HistoryEntry)scans.SelectedItems[0].Tag;
            string content = engine.History.ReadContent(entry);
            object root;
            // Missing or unparsable content gives a single message instead of a partial report.
            if (content == null || !Json.TryParse(content, out root)) { scanDetail.Text = "The saved result for this check is no longer available."; return; }
            StringBuilder text = new StringBuilder();
            text.AppendLine(Json.Str(root, "headline", null));
            text.AppendLine("Checked " + TimeUtil.DisplayWithZone(entry.TimeUtc) + " by PC Health Check " + entry.AppVersion);
            text.AppendLine();
            string[] order = { FindingStatus.Attention.ToString(), FindingStatus.Unknown.ToString(), FindingStatus.Ok.ToString(), FindingStatus.Info.ToString() };
            for (int s = 0; s < order.Length; s++) {
                string wanted = order[s];
                // The findings list is scanned once per status, four passes in all, keeping the
                // original order within each group.
                foreach (object f in Json.List(root, "findings").Where(x => Json.Str(x, "status", null) == wanted)) {
                    // The stored status string is parsed back to the enum so the display word
                    // comes from ReportWriter.StatusWord.
                    text.AppendLine("[" + ReportWriter.StatusWord((FindingStatus)Enum.Parse(typeof(FindingStatus), wanted)) + "] " + Json.Str(f, "title", null));
                    text.AppendLine("    " + Json.Str(f, "summary", null));
                }
            }
            scanDetail.Text = Theme.CrLf(text.ToString());
        }

        /// <summary>
        /// Loads the stored JSON for a record. Observations print their summary lines; every other
        /// kind prints each result with its outcome, headline, steps and verification notes.
        /// </summary>
        private void ShowRecord() {
            if (records.SelectedItems.Count == 0) { return; }
            HistoryEntry entry = (HistoryEntry)records.SelectedItems[0].Tag;
            string content = engine.History.ReadContent(entry);
            object root;
            if (content == null || !Json.TryParse(content, out root)) { recordDetail.Text = "The saved record is no longer available."; return; }
            StringBuilder text = new StringBuilder();
            text.AppendLine(entry.Headline);
            text.AppendLine(TimeUtil.DisplayWithZone(entry.TimeUtc) + " - PC Health Check " + entry.AppVersion);
            text.AppendLine();
            if (entry.Kind == "observation") {
                // Each summary element is cast to string, so the stored summary must be a list of
                // strings.
                foreach (object line in Json.List(root, "summary")) { text.AppendLine((string)line); }
            } else {
                foreach (object result in Json.List(root, "results")) {
                    // A missing outcome prints as empty brackets rather than failing on the
                    // uppercase conversion.
                    text.AppendLine("[" + (Json.Str(result, "outcome", null) ?? "").ToUpperInvariant() + "] " + Json.Str(result, "title", null));
                    text.AppendLine("  " + Json.Str(result, "headline", null));
                    foreach (object step in Json.List(result, "steps")) { text.AppendLine("  - " + step); }
                    foreach (object v in Json.List(result, "verification")) { text.AppendLine("    * " + v); }
                    text.AppendLine();
                }
            }
            recordDetail.Text = Theme.CrLf(text.ToString());
        }
    }
}

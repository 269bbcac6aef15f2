/*
 * Builds the main window and runs a check from it. RunCheck starts engine.RunScan on a worker
 * thread with a new cancellation source kept in running. While that field is set the window counts
 * as busy, and UpdateButtons sets every button from it and from engine.LastScan. Progress messages
 * and the final findings go to the results panel, and the headline labels take the scan's own
 * text. The fixes and projects windows are modal, and a new check follows when either reports that
 * it changed something.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PCHealthCheck.Core;

namespace PCHealthCheck.App
{
    /// <summary>
    /// The main window: the result of the last check as a feed of cards, and the buttons that open
    /// every other window.
    /// </summary>
    sealed class MainForm : Form
    {
        readonly Engine engine;
        readonly Label headline;
        readonly Label subHeadline;
        readonly ResultsPanel results;
        readonly Button run, cancel, fixes, history, observation, projects, save, copy;
        /// <summary>
        /// Non-null only while a check is running; the buttons, the cancel handler and the closing
        /// handler all read it as the single busy flag.
        /// </summary>
        CancellationTokenSource running;

        public MainForm(Engine engine)
        {
            this.engine = engine;
            Text = "PC Health Check";
            Font = Theme.Base;
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(1200, 780);
            MinimumSize = new Size(800, 560);
            StartPosition = FormStartPosition.CenterScreen;

            var header = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = Theme.Card, Padding = new Padding(18, 12, 18, 8) };
            var title = new Label { Text = "PC Health Check", Font = Theme.Title, AutoSize = true, Location = new Point(16, 10) };
            headline = new Label { Font = Theme.Headline, AutoSize = true, Location = new Point(18, 48), Text = "" };
            subHeadline = new Label { Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(20, 78), Text = "" };
            header.Controls.AddRange(new Control[] { title, headline, subHeadline });

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(16, 10, 16, 6), WrapContents = false };
            run = Theme.MakeButton("Run the check", true);
            cancel = Theme.MakeButton("Cancel");
            fixes = Theme.MakeButton("Review available fixes");
            history = Theme.MakeButton("Previous results");
            observation = Theme.MakeButton("Memory observation");
            projects = Theme.MakeButton("Projects");
            save = Theme.MakeButton("Save report");
            copy = Theme.MakeButton("Copy summary");
            bar.Controls.AddRange(new Control[] { run, cancel, fixes, history, observation, projects, save, copy });

            results = new ResultsPanel { Dock = DockStyle.Fill };
            // Docked controls are laid out in reverse of the order they are added: the header
            // takes the top edge, the buttons go below it, and the feed fills the rest.
            Controls.Add(results);
            Controls.Add(bar);
            Controls.Add(header);

            run.Click += (s, e) => RunCheck();
            // Cancelling only signals the token, and running stays set until RunScan returns, so
            // the button is disabled here to stop repeated presses in the meantime.
            cancel.Click += (s, e) => { if (running != null) { running.Cancel(); cancel.Enabled = false; } };
            fixes.Click += (s, e) => ShowFixes();
            history.Click += (s, e) => { using (var form = new HistoryForm(engine)) form.ShowDialog(this); };
            observation.Click += (s, e) => { using (var form = new ObservationForm(engine)) form.ShowDialog(this); };
            projects.Click += (s, e) => ShowProjects();
            save.Click += (s, e) => SaveReport();
            copy.Click += (s, e) => Theme.TryCopy(this, ReportWriter.ToText(engine.LastScan, false));
            // A check that is still running is cancelled before the window closes.
            FormClosing += (s, e) => { if (running != null) running.Cancel(); };
            Shown += (s, e) => results.ShowMessage("Press \"Run the check\" to look at this PC. A check only reads; nothing is changed until you approve a fix.");
            UpdateButtons();
        }

        /// <summary>
        /// Sets every button from two facts: whether a check is running and what the last scan
        /// holds. For example, after a finished scan with no actions, fixes stays disabled while
        /// save and copy are enabled.
        /// </summary>
        void UpdateButtons()
        {
            bool idle = running == null;
            ScanResult last = engine.LastScan;
            run.Enabled = idle;
            cancel.Enabled = !idle;
            fixes.Enabled = idle && last != null && last.AllActions().Count > 0;
            history.Enabled = idle;
            observation.Enabled = idle;
            projects.Enabled = idle;
            save.Enabled = idle && last != null;
            copy.Enabled = idle && last != null;
        }

        async void RunCheck()
        {
            // Guards against starting a second check while one is in progress.
            if (running != null) return;
            running = new CancellationTokenSource();
            CancellationToken token = running.Token;
            UpdateButtons();
            results.ShowMessage("Starting the check...");
            // The Progress object is created on the UI thread, so its callback runs there;
            // messages that arrive after the check ended or after the window was disposed are
            // dropped.
            var progress = new Progress<ScanProgress>(p => { if (running != null && !IsDisposed) results.ShowMessage(p.Message); });
            ScanResult scan = null;
            Exception failure = null;
            try
            {
                // Any exception from the scan is caught here, so none escapes this async void
                // method, where no caller could catch it.
                scan = await Task.Run(() => engine.RunScan(progress, token));
            }
            catch (Exception ex)
            {
                failure = ex;
                Log.Write("The check failed: " + ex);
            }
            // The source is disposed and cleared before the IsDisposed check, so it is released
            // even when the window closed during the check.
            running.Dispose();
            running = null;
            if (IsDisposed) return;
            UpdateButtons();
            // A null result with no exception is taken to mean the engine did not start because
            // another operation was still running.
            if (scan == null)
            {
                results.ShowMessage(failure != null ? "The check failed: " + failure.Message + " The details are in the log."
                    : "The check did not run: another operation is still running. Try again when it has finished.");
                return;
            }
            headline.Text = scan.Headline;
            // The overall status is mapped onto a finding status only to pick a colour: no issues
            // as Ok, needs attention as Attention, incomplete as Unknown, anything else as Info.
            headline.ForeColor = Theme.Colour(scan.Overall == OverallStatus.NoIssues ? FindingStatus.Ok
                : scan.Overall == OverallStatus.NeedsAttention ? FindingStatus.Attention
                : scan.Overall == OverallStatus.Incomplete ? FindingStatus.Unknown : FindingStatus.Info);
            subHeadline.Text = scan.SubHeadline;
            results.ShowFindings(scan);
        }

        void ShowFixes()
        {
            bool applied;
            // The fixes window receives the last scan; the button that opens it is enabled only
            // when that scan offers at least one action.
            using (var form = new FixesForm(engine, engine.LastScan))
            {
                form.ShowDialog(this);
                applied = form.Applied;
            }
            // The fixes window promises a new check once it has applied something.
            if (applied) RunCheck();
        }

        void ShowProjects()
        {
            bool changed;
            using (var form = new ProjectsForm(engine))
            {
                form.ShowDialog(this);
                changed = form.Changed;
            }
            // As with fixes, a reported change starts a fresh check once the dialog has been
            // disposed.
            if (changed) RunCheck();
        }

        void SaveReport()
        {
            ScanResult scan = engine.LastScan;
            try
            {
                // The export folder is created first; CreateDirectory does nothing when it already
                // exists.
                Directory.CreateDirectory(engine.Paths.DefaultExportDir);
                // One base name, stamped with the scan's finish time, is shared by the .txt and
                // .json files; any failure in creating or writing them shows a warning instead of
                // throwing.
                string name = Path.Combine(engine.Paths.DefaultExportDir, "PC Health Check " + TimeUtil.FileStamp(scan.FinishedUtc));
                File.WriteAllText(name + ".txt", ReportWriter.ToText(scan, true));
                File.WriteAllText(name + ".json", Json.Write(ReportWriter.ToJson(scan), true));
                MessageBox.Show(this, "The report was saved as:\r\n" + name + ".txt\r\n" + name + ".json", "PC Health Check",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The report could not be saved: " + ex.Message, "PC Health Check",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}

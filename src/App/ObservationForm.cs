/*
 * Shows a dialog that runs the engine's memory observation for a chosen length of time on a worker
 * thread and displays each sample as it arrives. Run owns one CancellationTokenSource in `running`
 * for the whole of a run, and both the Cancel button and closing the form cancel through it.
 * Samples come back through a Progress<MemorySample> created on the UI thread, so its callback can
 * update the bar and live label directly. After the await, Run restores the controls and writes
 * the result text, unless the form was disposed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PCHealthCheck.Core;

namespace PCHealthCheck.App
{
    sealed class ObservationForm : DialogBase
    {
        /// <summary>
        /// Index i in the duration list maps to Seconds[i], so this array and the combo items must
        /// keep the same order and length.
        /// </summary>
        static readonly int[] Seconds = { 30, 60, 120, 300 };
        readonly Engine engine;
        readonly ComboBox duration;
        readonly Button start;
        readonly Button cancel;
        readonly Button close;
        readonly Label live;
        readonly TextBox output;
        readonly ProgressBar bar;
        /// <summary>
        /// Non-null exactly while a run is in progress; Run uses it to refuse a second run, and the
        /// cancel paths use it as the handle.
        /// </summary>
        CancellationTokenSource running;

        public ObservationForm(Engine engine) : base("Memory observation", 860, 560)
        {
            this.engine = engine;
            var intro = new Label
            {
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(16, 12, 16, 0),
                ForeColor = Theme.Muted,
                Text = "Takes a memory reading every 2 seconds for a short time, then stops by itself. It only reads " +
                       "counters: nothing is cleared, trimmed or tuned. Use it while doing the thing you are curious " +
                       "about (a compile, a test run), then compare."
            };
            var config = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 50, Padding = new Padding(14, 8, 14, 4), WrapContents = false
            };
            var label = new Label
            {
                Text = "Observe for", AutoSize = true, Margin = new Padding(2, 8, 8, 0)
            };
            duration = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Margin = new Padding(0, 4, 12, 0)
            };
            duration.Items.AddRange(new object[] { "30 seconds", "1 minute", "2 minutes", "5 minutes" });
            // A saved value that is not one of the four choices gives -1 here, and the list falls
            // back to index 1; for example, a saved 45 shows as "1 minute".
            int index = Array.IndexOf(Seconds, engine.Settings.ObservationSeconds);
            duration.SelectedIndex = index >= 0 ? index : 1;
            start = Theme.MakeButton("Start observation", true);
            cancel = Theme.MakeButton("Cancel", false);
            cancel.Enabled = false;
            config.Controls.AddRange(new Control[] { label, duration, start, cancel });

            bar = new ProgressBar
            {
                Dock = DockStyle.Top, Height = 6, Style = ProgressBarStyle.Continuous
            };
            live = new Label
            {
                Dock = DockStyle.Top, Height = 34, Padding = new Padding(16, 8, 16, 0),
                Text = "Not running.", ForeColor = Theme.Text
            };
            output = Theme.MakeDetailBox();
            output.Dock = DockStyle.Fill;
            output.WordWrap = true;
            output.ScrollBars = ScrollBars.Vertical;
            var frame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 6, 16, 8) };
            frame.Controls.Add(output);
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 10, 12, 8), BackColor = Theme.Card
            };
            close = Theme.MakeButton("Close", false);
            footer.Controls.Add(close);
            // The fill frame is added first and the top strips in reverse visual order, because
            // docking lays out from the last added control, which puts intro at the very top, then
            // config, bar and live.
            Controls.Add(frame);
            Controls.Add(live);
            Controls.Add(bar);
            Controls.Add(config);
            Controls.Add(intro);
            Controls.Add(footer);

            start.Click += (s, e) => Run();
            // This only signals the token; the buttons are reset by Run once the engine call
            // returns.
            cancel.Click += (s, e) => { if (running != null) { running.Cancel(); } };
            close.Click += (s, e) => Close();
            // Closing mid-run cancels the observation; Run then finds the form disposed and
            // returns without touching any control.
            FormClosing += (s, e) => { if (running != null) { running.Cancel(); } };
            output.Text = "Results appear here and are saved under Previous results.";
            Shown += (s, e) => ActiveControl = start;
        }

        async void Run()
        {
            // Guards against a second click starting an overlapping run while one is still
            // awaited.
            if (running != null)
            {
                return;
            }
            // Math.Max keeps an index of -1 (nothing selected) from going out of range, so it maps
            // to 30 seconds.
            int seconds = Seconds[Math.Max(0, duration.SelectedIndex)];
            running = new CancellationTokenSource();
            CancellationToken token = running.Token;
            start.Enabled = false;
            duration.Enabled = false;
            cancel.Enabled = true;
            bar.Maximum = seconds;
            bar.Value = 0;
            // Baseline for the elapsed time shown with each sample; it is taken on the UI thread
            // just before the work starts.
            DateTime began = DateTime.UtcNow;
            var report = new Progress<MemorySample>(m =>
            {
                // A report queued before the form closed can still arrive afterwards, when the
                // controls are gone.
                if (IsDisposed)
                {
                    return;
                }
                // The value is clamped to the bar's range; for example, with 60 seconds and a
                // sample 62 s after start, the bar shows 60 and the label shows "0 s left".
                int elapsed = (int)(m.TakenUtc - began).TotalSeconds;
                bar.Value = Math.Max(0, Math.Min(seconds, elapsed));
                live.Text = "Reading at " + TimeUtil.Display(m.TakenUtc) +
                            ":  available " + Fmt.Gb(m.AvailablePhysical) +
                            ",  committed " + Fmt.Gb(m.CommitTotal) +
                            ",  nonpaged " + Fmt.Bytes(m.KernelNonpaged) +
                            ",  paged " + Fmt.Bytes(m.KernelPaged) +
                            "   (" + Math.Max(0, seconds - elapsed) + " s left)";
            });
            ObservationResult result = null;
            Exception failure = null;
            try
            {
                // Any exception is logged and leaves result null, which is then reported as a
                // failure.
                result = await Task.Run(() => engine.RunObservation(seconds, report, token));
            }
            catch (Exception ex)
            {
                failure = ex;
                Log.Write("Observation failed: " + ex);
            }
            // The source is released and cleared before the disposed check, so a closed form does
            // not keep it and a later Run can start again.
            running.Dispose();
            running = null;
            if (IsDisposed)
            {
                return;
            }
            start.Enabled = true;
            duration.Enabled = true;
            cancel.Enabled = false;
            // A null result with no exception is reported as the engine declining because another
            // operation is busy.
            if (result == null)
            {
                live.Text = failure != null ? "The observation failed: " + failure.Message + " The details are in the log."
                    : "Not started: another operation is running.";
                return;
            }
            // A cancelled run leaves the bar where the last sample put it, and a finished run
            // fills it.
            bar.Value = result.Cancelled ? bar.Value : bar.Maximum;
            live.Text = result.Headline;
            output.Text = Theme.CrLf(result.Headline + "\n\n" + string.Join("\n", result.Lines) +
                                     "\n\nSaved under Previous results > Observations and applied fixes.");
        }
    }
}

/*
 * A WinForms panel that shows one finding as a card sized to a given width. Arrange measures every
 * text block, stores the resulting rectangles, places the child controls and sets the card's
 * height; OnPaint then draws the rail, the glyph circle and the text into those stored rectangles.
 * Arrange therefore has to run before painting means anything, and the parent ResultsPanel calls
 * it on every card from Restack. SetExpanded fills the details box on first use, re-arranges this
 * card and asks the parent to restack, so cards below move when this one grows or shrinks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using PCHealthCheck.Core;

namespace PCHealthCheck.App
{
    // One finding, drawn as a card: a status-coloured rail, a glyph that carries
    // the status without colour, the plain-language sentence, and - collapsed by
    // default - the technical details with an optional copy button.
    internal sealed class FindingCard : Panel
    {
        /// <summary>
        /// The finding is fixed for the card's lifetime; every text and colour drawn here is
        /// derived from it on demand rather than cached.
        /// </summary>
        readonly Finding finding;
        readonly LinkLabel toggle;
        readonly TextBox details;
        readonly Button copyTask;
        /// <summary>
        /// Read by Arrange to decide whether the details box gets a place and whether its 260 px
        /// count toward the card height.
        /// </summary>
        bool expanded;

        // Laid out in Arrange and reused by OnPaint.
        Rectangle titleRect, captionRect, summaryRect, nextRect, fixRect;

        /// <summary>
        /// Arrange measures and OnPaint draws with these same flags, so the measured heights match
        /// the wrapped text that is actually drawn; NoPrefix keeps an ampersand from turning into a
        /// mnemonic underline.
        /// </summary>
        const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

        public Finding Finding { get { return finding; } }

        public FindingCard(Finding f)
        {
            finding = f;
            BackColor = Theme.Card;
            DoubleBuffered = true;

            toggle = new LinkLabel();
            toggle.Text = "Show technical details";
            toggle.AutoSize = true;
            toggle.Font = Theme.Small;
            toggle.LinkColor = Theme.Accent;
            toggle.ActiveLinkColor = Theme.Accent;
            toggle.LinkBehavior = LinkBehavior.HoverUnderline;
            toggle.BackColor = Theme.Card;
            toggle.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { SetExpanded(!expanded); };
            details = Theme.MakeDetailBox();
            details.Visible = false;

            Controls.Add(toggle);
            Controls.Add(details);

            // The copy button exists only when the finding carries a task to copy; otherwise
            // copyTask stays null and Arrange skips it.
            if (f.CopyableTask != null)
            {
                copyTask = Theme.MakeButton(f.CopyableTaskLabel ?? "Copy task");
                copyTask.Font = Theme.Small;
                copyTask.Click += delegate
                {
                    // The label changes only when the copy worked, and it is never reset.
                    if (Theme.TryCopy(FindForm(), f.CopyableTask)) copyTask.Text = "Copied to the clipboard";
                };
                Controls.Add(copyTask);
            }
        }

        public void SetExpanded(bool value)
        {
            expanded = value;
            // The details text is built on the first expansion only and kept afterwards,
            // soft-wrapped at 118 columns and converted to CRLF line breaks for the text box.
            if (expanded && details.TextLength == 0)
                details.Text = Theme.CrLf(Theme.SoftWrap(ReportWriter.FindingDetails(finding), 118));
            details.Visible = expanded;
            toggle.Text = expanded ? "Hide technical details" : "Show technical details";
            // Arrange changes this card's height, but only the parent's Restack moves the cards
            // below it; without that call an expanded card would overlap its neighbours.
            Arrange(Width);
            ResultsPanel panel = Parent as ResultsPanel;
            if (panel != null) panel.Restack();
        }

        /// <summary>
        /// Converts a 96-DPI pixel value to this control's DPI; each call creates a Graphics
        /// through Theme.Scale.
        /// </summary>
        int S(int px) { return Theme.Scale(this, px); }

        public void Arrange(int width)
        {
            int inset = S(58);                 // clears the status rail + glyph
            int pad = S(18);
            int gap = S(12);
            // The text column starts after the inset and never narrows below 200 scaled pixels; at
            // 96 DPI a 700 px card gives 700 - 58 - 18 = 624.
            int text = Math.Max(S(200), width - inset - pad);
            int y = gap;

            // This caption must stay identical to the one built in OnPaint, or the measured
            // rectangle will not fit the drawn text.
            string caption = finding.Section.ToUpperInvariant() + "   |   measured " + TimeUtil.Display(finding.MeasuredAtUtc);
            captionRect = new Rectangle(inset, y, text, TextRenderer.MeasureText(caption, Theme.Section, new Size(text, 0), Wrap).Height);
            y = captionRect.Bottom + S(2);

            titleRect = new Rectangle(inset, y, text, TextRenderer.MeasureText(finding.Title, Theme.Bold, new Size(text, 0), Wrap).Height);
            y = titleRect.Bottom + S(4);

            summaryRect = new Rectangle(inset, y, text, TextRenderer.MeasureText(finding.Summary ?? "", Theme.Base, new Size(text, 0), Wrap).Height);
            y = summaryRect.Bottom + S(6);

            string next = NextText;
            // An empty next-step line gets a zero-height rectangle and y is not advanced, so no
            // blank gap is left; OnPaint uses that zero height to skip drawing it.
            nextRect = new Rectangle(inset, y, text, next.Length == 0 ? 0 :
                TextRenderer.MeasureText(next, Theme.Base, new Size(text, 0), Wrap).Height);
            if (next.Length > 0) y = nextRect.Bottom + S(6);

            string fix = FixText;
            fixRect = new Rectangle(inset, y, text, fix.Length == 0 ? 0 :
                TextRenderer.MeasureText(fix, Theme.Small, new Size(text, 0), Wrap).Height);
            if (fix.Length > 0) y = fixRect.Bottom + S(6);

            toggle.Location = new Point(inset - S(2), y);
            int rowHeight = toggle.Height;
            if (copyTask != null)
            {
                // The copy button sits to the right of the link, raised 4 px; the row takes the
                // taller of the two, counting the button 4 px shorter to match that offset.
                copyTask.Location = new Point(inset + toggle.Width + S(16), y - S(4));
                rowHeight = Math.Max(rowHeight, copyTask.Height - S(4));
            }
            y += rowHeight + S(8);

            if (expanded)
            {
                // The details box always gets a fixed 260 px height whatever its content length;
                // its own scroll bars handle overflow.
                details.SetBounds(inset, y, text, S(260));
                y = details.Bottom + S(10);
            }

            // The card height is the running y plus a bottom margin, so it grows with wrapped text
            // and with the expanded details.
            Size = new Size(width, y + S(6));
            // The rectangles may have moved, so the whole card is repainted.
            Invalidate();
        }

        string NextText
        {
            get { return string.IsNullOrEmpty(finding.NextStep) ? "" : "Next step: " + finding.NextStep; }
        }
        string FixText
        {
            get
            {
                if (finding.Actions.Count == 0) return "";
                if (finding.Actions.Count == 1) return "1 action is available under \"Review available fixes\". Nothing is applied until you select and approve it.";
                return finding.Actions.Count + " actions are available under \"Review available fixes\". Nothing is applied until you select and approve them.";
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // The status colour drives the rail, the circle's ring and the glyph; the glyph lets
            // the status be read without relying on colour.
            Color stroke = Theme.Colour(finding.Status);
            using (Pen border = new Pen(Theme.Border))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (SolidBrush rail = new SolidBrush(stroke))
                g.FillRectangle(rail, 0, 0, S(5), Height);

            int circle = S(26);
            // The circle is drawn at 19 px from the left and is 26 px wide, so it ends at 45 px,
            // inside the 58 px text inset used by Arrange.
            Rectangle circleRect = new Rectangle(S(19), S(14), circle, circle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush soft = new SolidBrush(Theme.Soft(finding.Status)))
                g.FillEllipse(soft, circleRect);
            using (Pen ring = new Pen(stroke, 1.4f))
                g.DrawEllipse(ring, circleRect);
            TextRenderer.DrawText(g, Theme.Glyphs(finding.Status), Theme.Glyph, circleRect, stroke,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

            string caption = finding.Section.ToUpperInvariant() + "   |   measured " + TimeUtil.Display(finding.MeasuredAtUtc);
            TextRenderer.DrawText(g, caption, Theme.Section, captionRect, Theme.Muted, Wrap);
            TextRenderer.DrawText(g, finding.Title, Theme.Bold, titleRect, Theme.Text, Wrap);
            TextRenderer.DrawText(g, finding.Summary ?? "", Theme.Base, summaryRect, Theme.Text, Wrap);
            if (nextRect.Height > 0)
                TextRenderer.DrawText(g, NextText, Theme.Base, nextRect, Theme.Muted, Wrap);
            if (fixRect.Height > 0)
                TextRenderer.DrawText(g, FixText, Theme.Small, fixRect, Theme.Accent, Wrap);
        }
    }
}

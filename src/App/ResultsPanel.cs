/*
 * A scrolling WinForms panel that holds either a single message label or groups of status headings
 * each followed by FindingCards. ShowMessage and ShowFindings dispose whatever was shown before,
 * add new children and call Restack. Restack positions children top to bottom by kind (card,
 * heading tag, anything else as the message) and sets the scroll extent; cards also call it when
 * they expand or collapse. FirstCard searches the cards in that stacked order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using PCHealthCheck.Core;

namespace PCHealthCheck.App
{
    // The scrolling feed of finding cards, with section headings between the
    // groups. Attention first, information last: the order in which someone
    // facing the computer needs to hear about it, not alphabetical.
    internal sealed class ResultsPanel : Panel
    {
        public ResultsPanel()
        {
            AutoScroll = true;
            BackColor = Theme.Window;
            DoubleBuffered = true;
        }

        int S(int px) { return Theme.Scale(this, px); }

        public void ShowMessage(string text)
        {
            SuspendLayout();
            Clear();
            // The "message" tag is not checked anywhere; Restack places this label through its
            // fallback branch, 220 px tall.
            Controls.Add(new Label
            {
                Text = text,
                Font = Theme.Base,
                ForeColor = Theme.Muted,
                AutoSize = false,
                Tag = "message",
                TextAlign = System.Drawing.ContentAlignment.TopLeft,
                BackColor = Theme.Window
            });
            ResumeLayout();
            Restack();
        }

        void Clear()
        {
            // The children are copied out before clearing so they can be disposed after the
            // collection is empty, rather than disposing while enumerating a collection that
            // disposal changes.
            Control[] existing = new Control[Controls.Count];
            Controls.CopyTo(existing, 0);
            Controls.Clear();
            foreach (Control c in existing) c.Dispose();
        }

        public void ShowFindings(Core.ScanResult result)
        {
            SuspendLayout();
            Clear();

            // Groups are added in this fixed order, and a finding whose status is not one of these
            // four is never shown.
            FindingStatus[] order = new FindingStatus[]
            {
                FindingStatus.Attention, FindingStatus.Unknown, FindingStatus.Ok, FindingStatus.Info
            };
            foreach (FindingStatus status in order)
            {
                // FindAll keeps the scan's own order inside each group.
                List<Finding> group = result.Findings.FindAll(delegate(Finding f) { return f.Status == status; });
                if (group.Count == 0) continue;

                Controls.Add(new Label
                {
                    Text = Theme.GroupTitle(status) + "  (" + group.Count + ")",
                    Font = Theme.Section,
                    ForeColor = Theme.Colour(status),
                    AutoSize = false,
                    Tag = "heading",
                    BackColor = Theme.Window,
                    TextAlign = System.Drawing.ContentAlignment.BottomLeft
                });
                foreach (Finding f in group) Controls.Add(new FindingCard(f));
            }
            ResumeLayout();
            // The scroll position is reset before Restack, because Restack offsets every child by
            // the current scroll position.
            AutoScrollPosition = new Point(0, 0);
            Restack();
        }

        // The first card with the preferred status, or else the first card.
        public FindingCard FirstCard(FindingStatus preferred)
        {
            FindingCard first = null;
            foreach (Control c in Controls)
            {
                FindingCard card = c as FindingCard;
                if (card == null) continue;
                if (first == null) first = card;
                if (card.Finding.Status == preferred) return card;
            }
            return first;
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Restack(); }

        public void Restack()
        {
            if (Controls.Count == 0) return;
            SuspendLayout();
            // AutoScrollPosition is negative when scrolled, and child locations are in client
            // coordinates; adding it keeps content in place, e.g. scrolled 300 px down, the first
            // child goes to 8 - 300 = -292.
            Point scroll = AutoScrollPosition;
            int inset = S(18);
            // When the vertical scroll bar is hidden its width is still reserved, so appearing
            // later does not squeeze the cards; at 96 DPI an 800 px client with a 17 px bar gives
            // 800 - 36 - 17 = 747.
            int width = Math.Max(S(320), ClientSize.Width - 2 * inset - (VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
            int y = S(8) + scroll.Y;

            foreach (Control c in Controls)
            {
                FindingCard card = c as FindingCard;
                if (card != null)
                {
                    card.Arrange(width);
                    card.Location = new Point(inset + scroll.X, y);
                    y += card.Height + S(10);
                }
                else if ((string)c.Tag == "heading")
                {
                    c.SetBounds(inset + scroll.X, y + S(4), width, S(26));
                    y += S(36);
                }
                else
                {
                    c.SetBounds(inset + scroll.X, y + S(10), width, S(220));
                    y += S(240);
                }
            }
            // The scroll extent is the content height with the scroll offset removed plus a bottom
            // margin; width 0 means no horizontal scrolling.
            AutoScrollMinSize = new Size(0, y - scroll.Y + S(12));
            ResumeLayout();
        }
    }
}

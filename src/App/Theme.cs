using System;
using System.Drawing;
using System.Windows.Forms;

namespace PCHealthCheck.App
{
    // The application's visual language. Every status is carried by a distinct
    // shape as well as a distinct colour.
    internal static class Theme
    {
        // Read once. In high contrast mode the palette below is bypassed in
        // favour of system colours.
        public static readonly bool HighContrast = SystemInformation.HighContrast;

        // Dark themes also exist under high contrast. The status hues below were
        // tuned for a light surface, so a dark high-contrast window gets lighter
        // variants.
        static readonly bool Dark = HighContrast && SystemColors.Window.GetBrightness() < 0.5f;
        /// <summary>
        /// Picks a status hue: the tuned colour normally, and under high contrast a lighter variant
        /// on a dark window or the system text colour on a light one.
        /// </summary>
        static Color Pick(Color normal, Color onDark, Color onLight)
        {
            if (!HighContrast) return normal;
            return Dark ? onDark : onLight;
        }

        // Surfaces
        public static readonly Color Window  = HighContrast ? SystemColors.Window    : Color.FromArgb(244, 245, 247);
        /// <summary>
        /// Under high contrast every surface maps to a system colour, so the user's chosen scheme
        /// decides contrast; the fixed values apply only otherwise.
        /// </summary>
        public static readonly Color Card    = HighContrast ? SystemColors.Window    : Color.White;
        public static readonly Color Border  = HighContrast ? SystemColors.WindowText: Color.FromArgb(218, 222, 228);
        public static readonly Color Text    = HighContrast ? SystemColors.WindowText: Color.FromArgb(28, 32, 38);
        public static readonly Color Muted   = HighContrast ? SystemColors.WindowText: Color.FromArgb(88, 96, 108);
        public static readonly Color Accent  = HighContrast ? SystemColors.HotTrack  : Color.FromArgb(31, 99, 214);

        public static readonly Color PrimaryBack = HighContrast ? SystemColors.Highlight : Color.FromArgb(31, 99, 214);
        public static readonly Color PrimaryText = HighContrast ? SystemColors.HighlightText : Color.White;
        public static readonly Color ButtonBack  = HighContrast ? SystemColors.Control : Color.White;
        public static readonly Color ButtonText  = HighContrast ? SystemColors.ControlText : Color.FromArgb(28, 32, 38);
        public static readonly Color DisabledBack = HighContrast ? SystemColors.Control : Color.FromArgb(236, 238, 241);
        public static readonly Color DisabledText = HighContrast ? SystemColors.GrayText : Color.FromArgb(150, 156, 166);
        public static readonly Color DetailBack   = HighContrast ? SystemColors.Window : Color.FromArgb(250, 250, 251);

        // Statuses (also represented by glyph)
        public static readonly Color Ok        = Pick(Color.FromArgb(22, 128, 78),  Color.FromArgb(124, 230, 168), SystemColors.WindowText);
        /// <summary>
        /// Under high contrast all soft fills collapse to the window colour, leaving the ring, rail
        /// and glyph to carry the status.
        /// </summary>
        public static readonly Color OkSoft    = HighContrast ? SystemColors.Window : Color.FromArgb(231, 246, 238);
        public static readonly Color Attention = Pick(Color.FromArgb(180, 83, 9),   Color.FromArgb(255, 204, 112), SystemColors.WindowText);
        public static readonly Color AttentionSoft = HighContrast ? SystemColors.Window : Color.FromArgb(255, 244, 229);
        public static readonly Color Unknown   = Pick(Color.FromArgb(55, 84, 138),  Color.FromArgb(160, 200, 255), SystemColors.WindowText);
        public static readonly Color UnknownSoft = HighContrast ? SystemColors.Window : Color.FromArgb(233, 239, 249);
        public static readonly Color Info      = Pick(Color.FromArgb(96, 104, 116), Color.FromArgb(208, 213, 220), SystemColors.WindowText);
        public static readonly Color InfoSoft  = HighContrast ? SystemColors.Window : Color.FromArgb(238, 240, 243);

        // Fonts - Segoe UI is the Windows interface face.
        public static readonly Font Base    = new Font("Segoe UI", 9.75f);
        public static readonly Font Small   = new Font("Segoe UI", 8.75f);
        public static readonly Font Bold    = new Font("Segoe UI Semibold", 10.5f);
        public static readonly Font Title   = new Font("Segoe UI Semibold", 17f);
        public static readonly Font Headline= new Font("Segoe UI Semibold", 13.5f);
        public static readonly Font Section = new Font("Segoe UI Semibold", 9.0f);
        public static readonly Font Mono    = new Font("Consolas", 9.25f);
        public static readonly Font Glyph   = new Font("Segoe UI Symbol", 13f, FontStyle.Bold);

        /// <summary>
        /// Any status not listed, including Info, falls to the default branch, so a new status
        /// value shows in the Info colours until it is added here.
        /// </summary>
        public static Color Colour(Core.FindingStatus s)
        {
            switch (s)
            {
                case Core.FindingStatus.Ok:        return Ok;
                case Core.FindingStatus.Attention: return Attention;
                case Core.FindingStatus.Unknown:   return Unknown;
                default:                           return Info;
            }
        }

        public static Color Soft(Core.FindingStatus s)
        {
            switch (s)
            {
                case Core.FindingStatus.Ok:        return OkSoft;
                case Core.FindingStatus.Attention: return AttentionSoft;
                case Core.FindingStatus.Unknown:   return UnknownSoft;
                default:                           return InfoSoft;
            }
        }

        /// <summary>
        /// The glyph carries the status without colour, which matters under high contrast, where
        /// all four statuses share WindowText.
        /// </summary>
        public static string Glyphs(Core.FindingStatus s)
        {
            switch (s)
            {
                case Core.FindingStatus.Ok:        return "\u2713"; // check mark
                case Core.FindingStatus.Attention: return "!";
                case Core.FindingStatus.Unknown:   return "?";
                default:                           return "i";
            }
        }

        // A truthful heading for each group. Everything that did not establish a
        // fault lands here, so a healthy computer is never told it needs
        // attention. A check that could not see the computer says "could not be
        // verified" - being blind is not the same as being unhealthy.
        public static string GroupTitle(Core.FindingStatus s)
        {
            switch (s)
            {
                case Core.FindingStatus.Attention: return "NEEDS ATTENTION";
                case Core.FindingStatus.Unknown:   return "COULD NOT BE VERIFIED";
                case Core.FindingStatus.Ok:        return "CHECKED AND WORKING AS EXPECTED";
                default:                           return "FOR INFORMATION";
            }
        }

        public static Button MakeButton(string text, bool primary = false)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.FlatStyle = FlatStyle.Flat;
            b.Font = Base;
            b.Padding = new Padding(10, 4, 10, 4);
            b.Margin = new Padding(0, 0, 8, 0);
            b.UseVisualStyleBackColor = false;
            b.BackColor = primary ? PrimaryBack : ButtonBack;
            b.ForeColor = primary ? PrimaryText : ButtonText;
            b.FlatAppearance.BorderColor = primary ? PrimaryBack : (HighContrast ? ButtonText : Border);
            b.FlatAppearance.BorderSize = 1;
            b.Cursor = Cursors.Hand;
            // A flat button draws its own face over BackColor, and the colours set
            // above are not inherited: a disabled button otherwise keeps the blue
            // of the state it was disabled from.
            b.EnabledChanged += delegate(object s, EventArgs e)
            {
                b.BackColor = b.Enabled ? (primary ? PrimaryBack : ButtonBack) : DisabledBack;
                b.ForeColor = b.Enabled ? (primary ? PrimaryText : ButtonText) : DisabledText;
            };
            return b;
        }

        public static TextBox MakeDetailBox()
        {
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Both;
            box.WordWrap = false;
            box.Font = Mono;
            box.BackColor = DetailBack;
            box.ForeColor = Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.TabStop = false;
            return box;
        }

        // Word-wraps report text for display, preserving the intentional line
        // breaks. Continuation lines are indented under the line they belong to.
        public static string SoftWrap(string text, int width)
        {
            // A null input returns an empty string rather than null, so callers can pass the
            // result straight into CrLf or a text box.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                string rest = line;
                // Short lines, "+"/"-" marked lines and table rows are kept as they are.
                if (rest.Length <= width || rest.StartsWith("+", StringComparison.Ordinal) || rest.StartsWith("-", StringComparison.Ordinal) || rest.Contains(" | "))
                {
                    output.Append(rest).Append('\n');
                    continue;
                }
                int indent = rest.Length - rest.TrimStart(' ').Length;
                // Continuation indent is the line's own indent plus two, capped at 12: an indent
                // of 4 gives 6 spaces, an indent of 20 gives 12.
                string continuation = new string(' ', Math.Min(indent + 2, 12));
                bool first = true;
                while (rest.Length > width)
                {
                    // Breaks at the last space at or before the width.
                    int cut = rest.LastIndexOf(' ', width);
                    // If that space sits within ten characters of the indent, or there is none,
                    // the line is cut hard at the width so every pass makes progress. When the
                    // indent is 10 or more, this check fires on every pass and each piece is cut
                    // at exactly the width.
                    if (cut <= indent + 10) cut = width;
                    output.Append(rest.Substring(0, cut).TrimEnd()).Append('\n');
                    rest = continuation + rest.Substring(cut).TrimStart();
                    first = false;
                }
                // After the loop, the remainder is written only if it holds text, so a trailing
                // run of continuation spaces adds no blank line.
                if (rest.Trim().Length > 0 || first) output.Append(rest).Append('\n');
            }
            // Only trailing newlines are trimmed, so leading blank lines in the report are kept.
            return output.ToString().TrimEnd('\n');
        }

        // A bare LF is not a line break inside a WinForms text box: it renders
        // nothing and the text reads as one unbroken paragraph. Line breaks have
        // to be converted on the way in.
        public static string CrLf(string text)
        {
            if (text == null) return "";
            return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        // Layout values are given for 96 DPI; scale them by the DPI the control
        // draws at, so high-DPI displays keep the same proportions.
        public static int Scale(Control c, int pixels)
        {
            // Example: 58 px at 144 DPI is 58 × 1.5 = 87 px. Rounding, not truncation, avoids
            // losing a pixel at fractional scales.
            using (Graphics g = c.CreateGraphics()) return (int)Math.Round(pixels * (g.DpiX / 96.0));
        }

        public static bool TryCopy(IWin32Window owner, string text)
        {
            // The text is converted to CRLF so that pasting into Windows editors keeps the line
            // breaks.
            try { Clipboard.SetText(CrLf(text)); return true; }
            catch (Exception ex)
            {
                // A transient clipboard lock held by another application
                // otherwise fails without a word; say what happened.
                MessageBox.Show(owner, "The clipboard is busy: " + ex.Message, "PC Health Check",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }
    }
}

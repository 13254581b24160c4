using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZwRecentFiles
{
    // Multi-line filename label. Lines wrap at word/symbol breaks so files like
    // "lapto-D920-G-sys.bin1.2.dwg" split after "sys." / "bin1." (not mid-word). The last line that
    // fits the height gets an ellipsis if the text still does not fit.
    internal class NameLabel : Label
    {
        private const string Ellipsis = "...";
        private const TextFormatFlags Flags =
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        // Prefer wrapping after these when splitting a long line (filename dots/underscores/dashes).
        private static readonly char[] BreakChars = { '.', '_', '-', ' ', ',', ';', ')', ']' };

        public NameLabel()
        {
            AutoSize = false;
            // Wrapping depends on the client size, so any resize must repaint.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            List<string> lines = WrapLines(e.Graphics, Text, ClientSize.Width, ClientSize.Height);
            // Uses the same "Ag" height that WrapLines used to work out how many lines fit.
            int lineH = TextRenderer
                .MeasureText(e.Graphics, "Ag", Font, Size.Empty, Flags).Height;
            int y = 0;
            foreach (string line in lines)
            {
                TextRenderer.DrawText(e.Graphics, line, Font,
                    new Point(0, y), ForeColor, Flags);
                y += lineH;
            }
        }

        private int TextWidth(Graphics g, string s)
        {
            return s.Length == 0
                ? 0
                : TextRenderer.MeasureText(g, s, Font, Size.Empty, Flags).Width;
        }

        // Largest count of leading characters of s that fit within width px (binary search on monotone prefix width).
        private int MaxFit(Graphics g, string s, int width)
        {
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // mid rounds up so that lo = mid always moves forward; with (lo + hi) / 2 the loop
                // would stop advancing once hi = lo + 1 (lo 3, hi 4 gives mid 4, not 3).
                int mid = (lo + hi + 1) / 2;
                if (TextWidth(g, s.Substring(0, mid)) <= width)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            return lo;
        }

        // Layout lines no wider than the column, as many as the height allows. The last line that
        // fits is cut mid-word and gets "..." when the remaining text still overflows.
        private List<string> WrapLines(Graphics g, string text, int width, int height)
        {
            var lines = new List<string>();
            // A null or empty text, or a column of 10 px or less, draws nothing.
            if (string.IsNullOrEmpty(text) || width <= 10)
                return lines;
            int lineH = TextRenderer.MeasureText(g, "Ag", Font, Size.Empty, Flags).Height;
            // At least one line is always laid out, even when the height is under one line. The
            // inner Max avoids dividing by zero. For example, height 40 and lineH 15 give 2 lines.
            int maxLines = Math.Max(1, height / Math.Max(1, lineH));
            string rem = text;
            while (rem.Length > 0 && lines.Count < maxLines)
            {
                if (TextWidth(g, rem) <= width) { lines.Add(rem); break; }      // all remaining text fits
                if (lines.Count == maxLines - 1)                        // last line: fit + ellipsis
                {
                    // Reserves the ellipsis width first. The Max(0, ...) keeps a very narrow
                    // column from passing a negative width.
                    int n = MaxFit(g, rem, Math.Max(0, width - TextWidth(g, Ellipsis)));
                    lines.Add(rem.Substring(0, n).TrimEnd() + Ellipsis);
                    break;
                }
                // Prefer to break after a symbol if one lands in the back half of the fit;
                // otherwise break at max width.
                int maxFit = Math.Max(1, MaxFit(g, rem, width));
                // Searches backwards from the last character that fits and returns -1 when there
                // is no break character. -1 never passes the test below.
                int split = rem.LastIndexOfAny(BreakChars, Math.Min(maxFit, rem.Length) - 1);
                // With maxFit 20 and a '.' at index 14, the test 14 >= 10 passes and the line
                // takes 15 characters, ending on the dot. If the break character is already the
                // last one that fits, the line is left unchanged.
                if (split >= maxFit / 2 && split + 1 < maxFit) maxFit = split + 1;
                lines.Add(rem.Substring(0, maxFit).TrimEnd());
                rem = rem.Substring(maxFit).TrimStart();
            }
            return lines;
        }
    }
}

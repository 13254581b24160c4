/*
 * Holds one palette of colours for the editor's light or dark theme and pushes it onto WinForms
 * controls. Current builds the palette lazily from the COLORTHEME system variable, and Refresh
 * rebuilds it and raises Changed only when the dark/light state flips. Apply walks a control tree,
 * choosing colours by control type first and then by a string Tag, while ApplyScrollbars switches
 * a window's native visual style through uxtheme and forces its frame to redraw.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZwSoft.ZwCAD.ApplicationServices;

namespace ZwRecentFiles
{
    // Colours for the two editor themes. Follows the editor's ColorTheme sysvar (0 = dark).
    internal class Theme
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string subAppName, string subIdList);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
            int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Standard SetWindowPos flags; combined, they keep position, size, z-order and activation
        /// unchanged and only make Windows recalculate the frame.
        /// </summary>
        private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4,
                           SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;

        /// <summary>
        /// Records which palette this instance holds; Refresh compares it with a fresh sysvar read.
        /// </summary>
        public bool Dark;
        public Color Back, ListBack, Row, Text, Gray, Error, Input, Button, Border, Accent, TipBack, TipText;
        /// <summary>
        /// Raised with a null sender only from Refresh, after _current has been replaced, so
        /// handlers reading Current get the new palette.
        /// </summary>
        public static event EventHandler Changed;
        private static Theme _current;

        public static Theme Current
        {
            // The first read queries the editor; later reads return the cached palette until
            // Refresh replaces it.
            get { if (_current == null) _current = Create(DetectDark()); return _current; }
        }

        // Re-reads the sysvar and rebuilds when it changed.
        public static void Refresh()
        {
            bool d = DetectDark();
            // An unchanged state is a no-op, so calling Refresh often costs one sysvar read and
            // raises no event.
            if (_current != null && _current.Dark == d) return;
            _current = Create(d);
            if (Changed != null) Changed(null, EventArgs.Empty);
        }

        private static bool DetectDark()
        {
            try
            {
                object v = ZwSoft.ZwCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME");
                if (v != null) return Convert.ToInt32(v) == 0;   // 0 = dark, 1 = light
            }
            catch { }
            // A null value or any exception from the query falls back to the light palette.
            return false;
        }

        private static Theme Create(bool dark)
        {
            Theme t = new Theme { Dark = dark };
            if (dark)
            {
                t.Back = Color.FromArgb(45, 45, 48);
                t.ListBack = Color.FromArgb(37, 37, 38);
                t.Row = Color.FromArgb(52, 52, 56);
                t.Text = Color.FromArgb(230, 230, 230);
                t.Gray = Color.FromArgb(155, 155, 162);
                t.Error = Color.FromArgb(240, 105, 95);
                t.Input = Color.FromArgb(30, 30, 30);
                t.Button = Color.FromArgb(62, 62, 66);
                t.Border = Color.FromArgb(90, 90, 96);
                t.Accent = Color.FromArgb(0, 122, 204);
                t.TipBack = Color.FromArgb(28, 28, 30);
                t.TipText = Color.FromArgb(235, 235, 235);
            }
            else
            {
                // The light palette maps to system colours, so it follows the Windows colour
                // scheme, while the dark palette uses fixed RGB values.
                t.Back = SystemColors.Control;
                t.ListBack = SystemColors.Window;
                t.Row = SystemColors.Window;
                t.Text = SystemColors.ControlText;
                t.Gray = SystemColors.GrayText;
                t.Error = Color.Firebrick;
                t.Input = SystemColors.Window;
                t.Button = SystemColors.Control;
                t.Border = SystemColors.ControlDark;
                t.Accent = Color.FromArgb(204, 228, 247);
                t.TipBack = SystemColors.Info;
                t.TipText = SystemColors.InfoText;
            }
            return t;
        }

        // Applies Explorer visual styles (dark or normal) then re-frames
        // so the non-client area follows immediately.
        public static void ApplyScrollbars(Control c)
        {
            // Reading Handle on a control without one would create it, so uncreated or disposed
            // controls are skipped.
            if (c == null || c.IsDisposed || !c.IsHandleCreated) return;
            try
            {
                // Light mode also sets a style here, so a control that was dark earlier returns to
                // the normal Explorer look.
                SetWindowTheme(c.Handle, Current.Dark ? "DarkMode_Explorer" : "Explorer", null);
                SetWindowPos(c.Handle, IntPtr.Zero, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                c.Invalidate(true);
            }
            catch { }
        }

        // Recolours a control tree. Buttons are drawn flat with a custom border so the
        // dark palette actually reaches them; controls may carry a tag ("gray", "error", "row", "list").
        public static void Apply(Control root) { Apply(root, Current); }
        /// <summary>
        /// Branch order matters: a ButtonBase, TextBox, NumericUpDown, Label or PictureBox never
        /// reaches the tag checks, so the tags "row" and "list" only affect other control types.
        /// </summary>
        private static void Apply(Control c, Theme t)
        {
            string tag = c.Tag as string;
            if (c is ButtonBase)
            {
                // every clickable control gets a flat frame in the dark theme, text-buttons included
                ButtonBase b = (ButtonBase)c;
                // Check boxes, including IconCheckBox, fall under ButtonBase; cb is non-null only
                // for them.
                CheckBox cb = c as CheckBox;
                if (t.Dark)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = t.Border;
                    b.FlatAppearance.MouseOverBackColor = Color.FromArgb(80, 80, 86);
                    // CheckedBackColor shows when a button-appearance check box is checked, so
                    // toggles get the accent fill in dark mode.
                    if (cb != null) b.FlatAppearance.CheckedBackColor = t.Accent;
                    b.BackColor = t.Button;
                    b.ForeColor = t.Text;
                }
                else
                {
                    // light theme: keep the system button and colour mapping; force it onto the
                    // standard chrome in case flat was left over from a dark session
                    b.FlatStyle = FlatStyle.Standard;
                    // Resetting to system colours together with UseVisualStyleBackColor lets
                    // visual styles paint the background again.
                    b.BackColor = SystemColors.Control;
                    b.ForeColor = SystemColors.ControlText;
                    Button btn = c as Button;
                    if (btn != null) btn.UseVisualStyleBackColor = true;
                    if (cb != null) cb.UseVisualStyleBackColor = true;
                }
            }
            else if (c is TextBox)
            {
                TextBox tb = (TextBox)c;
                tb.BackColor = t.Input;
                tb.ForeColor = t.Text;
                tb.BorderStyle = t.Dark ? BorderStyle.FixedSingle : BorderStyle.Fixed3D;
            }
            else if (c is NumericUpDown)
            {
                NumericUpDown n = (NumericUpDown)c;
                n.BackColor = t.Input;
                n.ForeColor = t.Text;
                n.BorderStyle = t.Dark ? BorderStyle.FixedSingle : BorderStyle.Fixed3D;
            }
            else if (c is Label)
            {
                // Labels take their colour from the tag; any tag other than "gray" or "error"
                // gives the normal text colour, and their back colour is left alone.
                c.ForeColor = tag == "gray" ? t.Gray : (tag == "error" ? t.Error : t.Text);
            }
            else if (c is PictureBox) { /* pictures keep their own colours */ }
            else if (c is RecentRow || tag == "row")
            {
                c.BackColor = t.Row; c.ForeColor = t.Text;
            }
            else if (tag == "list")
            {
                c.BackColor = t.ListBack; c.ForeColor = t.Text;
                // Only "list" controls get the native scrollbar styling, and only if their handle
                // already exists.
                ApplyScrollbars(c);
            }
            else
            {
                c.BackColor = t.Back; c.ForeColor = t.Text;
            }
            // no recursion into NumericUpDown/TextBox: themed above
            if (c is NumericUpDown || c is TextBox) return;
            // PictureBox children and every other container are still walked recursively with the
            // same palette instance.
            foreach (Control k in c.Controls) Apply(k, t);
        }
    }
}

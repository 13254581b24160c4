/*
 * Builds the palette's content: a tool bar whose buttons, filter check boxes and count box act on
 * RecentStore, above a scrolling list of RecentRow controls made from RecentStore.Entries. Rebuild
 * always recreates the whole list: in the constructor, after each filter toggle, and on every
 * RecentStore.Changed, which is marshalled to the UI thread first. One owner-drawn ToolTip in
 * Theme.Current colours serves the tool bar and all rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZwRecentFiles
{
    // Zawartość palety "Ostatnie pliki": pasek narzędzi i lista rysunków, najnowsze na górze.
    internal class RecentPanel : UserControl
    {
        private readonly Panel _list;
        private readonly ToolTip _tip;

        public RecentPanel()
        {
            // A palette is seldom the active window, so its tips show regardless.
            _tip = new ToolTip { OwnerDraw = true, ShowAlways = true };
            _tip.Draw += OnTipDraw;

            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(3)
            };
            // Starts a disk check for each listed path; any result reaches the list through
            // RecentStore.Changed, not here.
            bar.Controls.Add(Tool(new IconButton(IconPainter.GlyphRefresh, "Odś", Color.FromArgb(0, 110, 200), Color.FromArgb(90, 170, 255)),
                "Odśwież", delegate
                {
                    foreach (RecentEntry e in RecentStore.Entries) FileChecker.RefreshAsync(e.FilePath);
                }));
            var hide = new IconCheckBox(IconPainter.GlyphHide, "Ukr", Color.DimGray, Color.Silver) { Checked = RecentStore.HideMissing };
            bar.Controls.Add(Tool(hide, "Ukryj brakujące pliki", null));
            var onlySaved = new IconCheckBox(IconPainter.GlyphSave, "Zap", Color.DimGray, Color.Silver) { Checked = RecentStore.OnlySaved };
            bar.Controls.Add(Tool(onlySaved, "Tylko zapisane pliki", null));
            // The setters save but raise no Changed, so the rows are rebuilt here.
            hide.CheckedChanged += delegate { RecentStore.HideMissing = hide.Checked; Rebuild(); };
            onlySaved.CheckedChanged += delegate { RecentStore.OnlySaved = onlySaved.Checked; Rebuild(); };
            bar.Controls.Add(Tool(new IconButton(IconPainter.GlyphBroom, "Bra", Color.FromArgb(180, 130, 20), Color.FromArgb(235, 190, 80)),
                "Usuń brakujące z listy", delegate { RecentStore.RemoveMissing(); }));
            bar.Controls.Add(Tool(new IconButton(IconPainter.GlyphDelete, "Wyc", Color.Firebrick, Color.FromArgb(240, 105, 95)),
                "Wyczyść listę", delegate
                {
                    var ans = MessageBox.Show("Wyczyścić całą listę ostatnich plików?", "Ostatnie pliki",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (ans == DialogResult.Yes) RecentStore.Clear();
                }));
            bar.Controls.Add(new Label
            {
                Text = "Maks.:",
                AutoSize = true,
                Margin = new Padding(6, 10, 0, 0)
            });
            // The range is set before Value because NumericUpDown throws for a Value outside its
            // current range, which is 0 to 100 until Minimum and Maximum are set.
            var max = new NumericUpDown
            {
                Minimum = RecentStore.MinCount,
                Maximum = RecentStore.MaxAllowed,
                Value = RecentStore.MaxCount,
                Width = 52,
                Margin = new Padding(3, 7, 3, 3)
            };
            // Runs on each arrow step or typed value, so the store's limit follows the box at
            // once.
            max.ValueChanged += delegate { RecentStore.SetMaxCount((int)max.Value); };
            bar.Controls.Add(max);

            _list = new Panel { Tag = "list", Dock = DockStyle.Fill, AutoScroll = true };
            // The list fills what the tool bar leaves, so it is added first.
            Controls.Add(_list);
            Controls.Add(bar);

            Rebuild();
            RecentStore.Changed += OnStoreChanged;
            Theme.Changed += OnThemeChanged;
        }

        /// <summary>
        /// Common set-up for tool bar items: a one-pixel margin, the optional click handler and the
        /// tip text; the same control is returned so it can go straight into Controls.Add.
        /// </summary>
        private Control Tool(ButtonBase button, string words, EventHandler click)
        {
            button.Margin = new Padding(1);
            if (click != null) button.Click += click;
            _tip.SetToolTip(button, words);
            return button;
        }

        // One row per entry, newest first, without those the two filters hide.
        private void Rebuild()
        {
            // Layout waits until ResumeLayout, so docking runs once rather than after each removal
            // and add; disposing a row also removes it from _list, which is what ends the loop
            // below.
            _list.SuspendLayout();
            while (_list.Controls.Count > 0) _list.Controls[0].Dispose();

            bool hideMissing = RecentStore.HideMissing, onlySaved = RecentStore.OnlySaved;
            List<RecentEntry> entries = RecentStore.Entries;
            // An entry is dropped when hideMissing is on and it is missing, or onlySaved is on and
            // it was never saved; a missing saved A and an unsaved B give B, A or nothing for
            // hide, only-saved or both.
            List<RecentEntry> shown = entries.FindAll(e => !(hideMissing && e.Missing) && !(onlySaved && !e.WasSaved));
            // Rows docked to the top stack upwards, so the oldest goes in first.
            for (int i = shown.Count - 1; i >= 0; i--) _list.Controls.Add(new RecentRow(shown[i], _tip));
            // The empty text tells an empty store apart from one whose entries the filters all
            // hide.
            if (shown.Count == 0)
            {
                _list.Controls.Add(new Label
                {
                    Tag = "gray",
                    Text = entries.Count == 0
                        ? "Lista jest pusta. Otwarte i zapisane rysunki pojawią się tutaj."
                        : "Wszystkie pliki z listy są ukryte przez filtry.",
                    Dock = DockStyle.Top,
                    Height = 48,
                    Padding = new Padding(8),
                    TextAlign = ContentAlignment.MiddleCenter
                });
            }
            _list.ResumeLayout();
            // New rows and the label come with default colours, so the theme is applied over the
            // whole panel again.
            Theme.Apply(this);
        }

        // FileChecker raises Changed on a pool thread, so the rows are rebuilt on the UI thread.
        private void OnStoreChanged(object sender, EventArgs e)
        {
            if (IsHandleCreated) BeginInvoke(new MethodInvoker(Rebuild));
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            Theme.Apply(this);
        }

        /// <summary>
        /// The border is drawn one pixel short because DrawRectangle covers width plus one pixels:
        /// for a 100-pixel-wide tip it spans x 0 to 99, inside the bounds.
        /// </summary>
        private void OnTipDraw(object sender, DrawToolTipEventArgs e)
        {
            Theme t = Theme.Current;
            using (var back = new SolidBrush(t.TipBack))
            using (var border = new Pen(t.Border))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
                e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, e.Bounds, t.TipText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Static events would keep calling a disposed panel, so both handlers are removed when
        /// disposing; the tip is not a child control, so it is freed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                RecentStore.Changed -= OnStoreChanged;
                Theme.Changed -= OnThemeChanged;
                _tip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Lays out one fixed-position row for a RecentEntry: a thumbnail at the left with three buttons
 * under it, and to its right the file name, a details block and, for a missing file, a marker
 * line. The buttons hand the entry's path to Plugin.OpenFile, Plugin.OpenFolder or
 * RecentStore.Remove; the row keeps no state of its own.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZwRecentFiles
{
    // One listed drawing: thumbnail, wrapped name, folder / dates / size, missing marker and the
    // row's buttons (open, show in folder, remove from list).
    internal class RecentRow : Panel
    {
        /// <summary>
        /// Thumbnail x 6 plus width 104 plus a 6-pixel gap.
        /// </summary>
        private const int TextLeft = 116;
        /// <summary>
        /// Created once and shared by every row.
        /// </summary>
        private static readonly Font NameFont = new Font(DefaultFont, FontStyle.Bold);

        public RecentRow(RecentEntry entry, ToolTip tip)
        {
            string path = entry.FilePath;
            // The missing marker ends at 104 + 16 = 120, leaving a 6-pixel bottom margin.
            Height = 126;
            // Only a design width: text widths come out as 300 - 116 - 6 = 178, and once docking
            // resizes the row the Right anchors stretch them.
            Width = 300;
            Dock = DockStyle.Top;

            // ThumbStore's images are shared: the row shows them and never disposes them.
            var thumb = new PictureBox
            {
                Location = new Point(6, 6),
                Size = new Size(104, 76),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = ThumbStore.Get(path) ?? ThumbStore.Placeholder(path)
            };
            int textWidth = Width - TextLeft - 6;
            var name = new NameLabel
            {
                Text = Path.GetFileName(path),
                Font = NameFont,
                Location = new Point(TextLeft, 6),
                Size = new Size(textWidth, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // Up to four lines: folder, opened time, saved time only if saved, and size only when
            // Size is not negative.
            string info = Path.GetDirectoryName(path) + "\nOtwarty: " + entry.LastOpened.ToString("yyyy-MM-dd HH:mm");
            if (entry.WasSaved) info += "\nZapisany: " + entry.LastSaved.ToString("yyyy-MM-dd HH:mm");
            if (entry.Size >= 0) info += "\nRozmiar: " + SizeText(entry.Size);
            var details = new Label
            {
                Tag = "gray",
                Text = info,
                AutoEllipsis = true,
                Location = new Point(TextLeft, 42),
                Size = new Size(textWidth, 60),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(thumb);
            Controls.Add(name);
            Controls.Add(details);
            if (entry.Missing)
            {
                Controls.Add(new Label
                {
                    Tag = "error",
                    Text = "Plik nie istnieje",
                    Location = new Point(TextLeft, 104),
                    Size = new Size(textWidth, 16),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                });
            }

            AddButton(new IconButton(IconPainter.GlyphOpen, "Otw", Color.FromArgb(0, 110, 200), Color.FromArgb(90, 170, 255)),
                0, "Otwórz", tip, delegate { Plugin.OpenFile(path); });
            AddButton(new IconButton(IconPainter.GlyphFolder, "Kat", Color.FromArgb(180, 130, 20), Color.FromArgb(235, 190, 80)),
                1, "Pokaż w folderze", tip, delegate { Plugin.OpenFolder(path); });
            AddButton(new IconButton(IconPainter.GlyphRemove, "X", Color.Firebrick, Color.FromArgb(240, 105, 95)),
                2, "Usuń z listy", tip, delegate { RecentStore.Remove(path); });
        }

        /// <summary>
        /// Index 0, 1 and 2 put the buttons at x 6, 41 and 76, under the 104-pixel thumbnail.
        /// </summary>
        private void AddButton(IconButton button, int index, string words, ToolTip tip, EventHandler click)
        {
            // Under the thumbnail, side by side.
            button.Location = new Point(6 + index * 35, 86);
            button.Click += click;
            tip.SetToolTip(button, words);
            Controls.Add(button);
        }

        /// <summary>
        /// Binary units with at most one decimal: 1023 gives 1023 B, 1536 gives 1.5 KB, 2097152
        /// gives 2 MB, and 1048575 rounds to 1024 KB.
        /// </summary>
        private static string SizeText(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / (1024.0 * 1024)).ToString("0.#") + " MB";
        }
    }
}

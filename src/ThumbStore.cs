/*
 * Keeps drawing thumbnails in two layers: a dictionary in memory and PNG files in a per-user
 * folder, each file named by a hash of the drawing path. Has, Get, Save and Prune guard the
 * dictionary with one lock, while disk access mostly happens outside it. Get fills memory from
 * disk on first use, and Save writes both layers. Prune drops entries and files for paths no
 * longer listed. Placeholder draws and caches one substitute image per extension.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ZwRecentFiles
{
    /// <summary>
    /// Cache miniatur rysunków. Plik wyciąga się raz, efekt zostaje na dysku -
    /// kolejne otwarcia (i kolejne uruchomienia CADa) bez żadnego odczytu samego DWG.
    /// </summary>
    internal static class ThumbStore
    {
        /// <summary>
        /// Resolved on every access as ApplicationData\ZwRecentFiles\thumbs. The folder is created
        /// only when Save writes.
        /// </summary>
        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZwRecentFiles", "thumbs");
            }
        }

        // nazwa miniatury = hash FNV-1a ścieżki
        private static string NameFor(string path)
        {
            // This is the 64-bit FNV offset basis. Each char of the lower-cased path is XORed in
            // whole as a 16-bit unit, then multiplied by the FNV prime.
            ulong h = 14695981039346656037UL;
            foreach (char c in path.ToLowerInvariant())
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            // The name is sixteen lower-case hex digits plus .png, and paths differing only in
            // case share one file, matching the case-insensitive dictionary.
            return h.ToString("x16") + ".png";
        }

        private static string FileFor(string path)
        {
            return Path.Combine(Folder, NameFor(path));
        }

        /// <summary>
        /// Reached from both the UI and thread-pool refreshes, so every access goes through Sync.
        /// </summary>
        private static readonly Dictionary<string, Image> Mem =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Sync = new object();

        public static bool Has(string path)
        {
            lock (Sync)
                if (Mem.ContainsKey(path)) return true;
            // The disk check runs outside the lock, and a file left from an earlier session counts
            // before it is loaded into memory.
            return File.Exists(FileFor(path));
        }

        public static Image Get(string path)
        {
            lock (Sync)
            {
                Image mem;
                if (Mem.TryGetValue(path, out mem)) return mem;
            }

            string file = FileFor(path);
            // A missing or undecodable file gives null, and since failures are not cached, the
            // next call tries the disk again.
            if (!File.Exists(file)) return null;

            Image img;
            try
            {
                // Bitmap zrywa powiązanie ze strumieniem; inaczej plik zostałby zablokowany
                using (var ms = new MemoryStream(File.ReadAllBytes(file)))
                using (var raw = Image.FromStream(ms))
                    img = new Bitmap(raw);
            }
            catch { return null; }

            // Later calls receive this same instance from memory.
            lock (Sync) Mem[path] = img;
            return img;
        }

        public static void Save(string path, Image img)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Disk errors are ignored, but the image is still cached in memory, so Get serves
                // it for this session.
                img.Save(FileFor(path), ImageFormat.Png);
            }
            catch { }

            lock (Sync) Mem[path] = img;
        }

        /// <summary>Kasuje miniatury plików, których nie ma już na liście</summary>
        public static void Prune(IEnumerable<string> validPaths)
        {
            try
            {
                // Memory is pruned by path and disk by hashed name, so both forms of each kept
                // path are collected.
                var keepName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var keepPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in validPaths)
                {
                    keepPath.Add(p);
                    keepName.Add(NameFor(p));
                }

                lock (Sync)
                {
                    var drop = new List<string>(Mem.Keys);
                    foreach (var p in drop)
                        if (!keepPath.Contains(p)) Mem.Remove(p);
                }

                // Without the folder nothing was ever saved, so pruning memory was enough.
                if (!Directory.Exists(Folder)) return;
                foreach (var f in Directory.GetFiles(Folder, "*.png"))
                    if (!keepName.Contains(Path.GetFileName(f)))
                        try { File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>Zastępcza miniatura z rozszerzeniem - gdy rysunek nie ma podglądu</summary>
        public static Image Placeholder(string path)
        {
            // The key is the upper-cased extension without its dot, so "a.dwg" gives "DWG". A path
            // without an extension gives an empty key and a blank image.
            string ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();

            lock (Sync)
            {
                Image cached;
                if (Placeholders.TryGetValue(ext, out cached)) return cached;

                // jeden wspólny obrazek na rozszerzenie
                var img = new Bitmap(104, 76);
                // The image is 104 by 76, with the extension centred in grey on a dark background.
                // The drawing objects are disposed, and the bitmap is kept.
                using (var g = Graphics.FromImage(img))
                using (var font = new Font("Segoe UI", 14, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.FromArgb(140, 150, 160)))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.Clear(Color.FromArgb(33, 40, 48));
                    g.DrawString(ext, font, brush, new RectangleF(0, 0, 104, 76), sf);
                }
                // Every path with this extension receives this same Image instance.
                Placeholders[ext] = img;
                return img;
            }
        }

        /// <summary>
        /// Although it is declared after its user, this static field is initialized before
        /// Placeholder first reads it.
        /// </summary>
        private static readonly Dictionary<string, Image> Placeholders =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    }
}

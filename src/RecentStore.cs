using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ZwRecentFiles
{
    // One remembered drawing. `LastOpened` is the sort key; `LastWrite`, `Size` and `Missing` are
    // refreshed by RecentStore.UpdateInfo.
    public class RecentEntry
    {
        public string FilePath;
        public DateTime LastOpened;
        public DateTime LastWrite;
        /// <summary>
        /// -1 means the size has not been read from disk yet.
        /// </summary>
        public long Size = -1;
        public bool Missing;

        // Set only when the drawing was saved, not on plain opens. MinValue means "never saved".
        public DateTime LastSaved;
        /// <summary>
        /// default(DateTime) is MinValue, so new entries and entries read without a LastSaved
        /// element count as never saved.
        /// </summary>
        public bool WasSaved { get { return LastSaved > DateTime.MinValue; } }

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy can be changed without
        /// touching the stored entry.
        /// </summary>
        public RecentEntry Clone() { return (RecentEntry)MemberwiseClone(); }
    }

    // ---- Persisted document — settings.xml in the user's Roaming appdata ----
    // MaxCount should stay in [RecentStore.MinCount, RecentStore.MaxAllowed].
    public class RecentSettings
    {
        public int MaxCount = 50;   // pre-v2 lists with the old default of 15 are raised to this
        /// <summary>
        /// Files written before this field existed deserialize with 0, which triggers the migration
        /// in Load.
        /// </summary>
        public int Version;         // schema version, 2 since the MaxCount migration
        public bool HideMissing;
        public bool OnlySaved;
        public List<RecentEntry> Entries = new List<RecentEntry>();
        public PaletteLayout Layout = new PaletteLayout(); // persisted palette layout

        // legacy (v1): a plain path list, read once then dropped
        public List<string> Files;
    }

    // ---- Palette layout (geometry only) ----
    public class PaletteLayout
    {
        public bool Saved;
        public bool Visible;
        public int Dock;
        public int X, Y, Width, Height;
        public PaletteLayout Clone() { return (PaletteLayout)MemberwiseClone(); }
    }

    // ---- Shared store of recent drawings ----
    // All access is serialised through `Sync`; the Changed event is raised outside the lock.
    internal static class RecentStore
    {
        public const int MinCount = 1;
        public const int MaxAllowed = 200;

        private static readonly object Sync = new object();
        private static RecentSettings _settings = new RecentSettings();

        public static event EventHandler Changed;

        public static string SettingsFile
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZwRecentFiles", "settings.xml");
            }
        }

        // ---- Reads ----
        public static int MaxCount   { get { lock (Sync) return _settings.MaxCount; } }

        public static bool OnlySaved
        {
            get { lock (Sync) return _settings.OnlySaved; }
            set
            {
                lock (Sync)
                {
                    if (_settings.OnlySaved == value) return;
                    _settings.OnlySaved = value;
                    // These setters save but do not raise Changed.
                    Save();
                }
            }
        }

        public static bool HideMissing
        {
            get { lock (Sync) return _settings.HideMissing; }
            set
            {
                lock (Sync)
                {
                    if (_settings.HideMissing == value) return;
                    _settings.HideMissing = value;
                    Save();
                }
            }
        }

        public static List<RecentEntry> Entries
        {
            get
            {
                lock (Sync)
                {
                    // Callers get copies, so they cannot change stored entries outside the lock.
                    var list = new List<RecentEntry>(_settings.Entries.Count);
                    foreach (var e in _settings.Entries) list.Add(e.Clone());
                    return list;
                }
            }
        }

        public static RecentEntry Find(string path)
        {
            lock (Sync)
            {
                var f = FindInternal(path);
                return f == null ? null : f.Clone();
            }
        }

        public static PaletteLayout Layout
        {
            get { lock (Sync) return _settings.Layout.Clone(); }
        }

        // ---- Mutations - each saves and raises Changed ----
        public static void Load()
        {
            lock (Sync)
            {
                try
                {
                    if (File.Exists(SettingsFile))
                    {
                        using (FileStream s = File.OpenRead(SettingsFile))
                        {
                            RecentSettings loaded = new XmlSerializer(typeof(RecentSettings))
                                .Deserialize(s) as RecentSettings;
                            // A null result keeps the defaults.
                            if (loaded != null) _settings = loaded;
                        }
                    }
                }
                catch
                {
                    // Settings.xml unreadable or malformed: reset to defaults.
                    _settings = new RecentSettings();
                }

                // Guards against null members coming from the deserialized document.
                if (_settings.Entries == null) _settings.Entries = new List<RecentEntry>();
                if (_settings.Layout == null) _settings.Layout = new PaletteLayout();

                // Very old single-list format: Files with no Entries. Timestamps become synthetic
                // (now - index) so the prior MRU order is preserved on the first boot after upgrade.
                if (_settings.Files != null && _settings.Files.Count > 0 && _settings.Entries.Count == 0)
                {
                    // Three legacy paths get now, now-1s and now-2s, so the descending sort keeps
                    // their original order.
                    var now = DateTime.Now;
                    for (int i = 0; i < _settings.Files.Count; i++)
                        _settings.Entries.Add(new RecentEntry
                        {
                            FilePath = _settings.Files[i],
                            LastOpened = now.AddSeconds(-i),
                        });
                }
                // A null list is left out when XmlSerializer writes the next save.
                _settings.Files = null;   // drop legacy list after first normalisation pass

                // v2 schema marker: the old default of 15 is raised to 50 once.
                bool migrate = false;
                if (_settings.Version < 2)
                {
                    // Only the exact old default is raised; any other count the user chose is
                    // kept.
                    if (_settings.MaxCount == 15) _settings.MaxCount = 50;
                    _settings.Version = 2;
                    migrate = true;
                }

                // This must run before SortAndTrim, because the sort comparison would throw on a
                // null entry.
                _settings.Entries.RemoveAll(e => e == null || string.IsNullOrEmpty(e.FilePath));
                // A stored 0 becomes 1 and 500 becomes 200 before trimming.
                _settings.MaxCount = Clamp(_settings.MaxCount);
                SortAndTrim();
                // Load writes the file only when migrating. A reset after a read failure leaves
                // Version at 0, so it saves at once and replaces the unreadable file with
                // defaults.
                if (migrate) Save();
            }
            // Raised outside the lock, so handlers may call back into the store.
            OnChanged();
        }

        // Add = the user just opened this drawing; stamp it to the top of the list.
        public static void Add(string path) { Add(path, false); }

        // saved = true when the drawing was just saved; also stamps LastSaved.
        public static void Add(string path, bool saved)
        {
            if (string.IsNullOrEmpty(path)) return;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Only .dwg and .dxf are recorded; the extension check ignores case.
            if (ext != ".dwg" && ext != ".dxf") return;
            // Relative and absolute forms of a path map to one entry, since lookups compare the
            // full path ignoring case.
            try { path = Path.GetFullPath(path); } catch { return; }   // normalise dedupe path

            lock (Sync)
            {
                var existing = FindInternal(path);
                if (existing == null)
                {
                    existing = new RecentEntry { FilePath = path };
                    _settings.Entries.Add(existing);
                }
                existing.LastOpened = DateTime.Now;
                // Both stamps share one DateTime.Now value.
                if (saved) existing.LastSaved = existing.LastOpened;
                // A file that was just opened or saved counts as present until the next disk
                // check.
                existing.Missing = false;
                // The stamped entry sorts to the top; trimming removes the oldest from the tail.
                SortAndTrim();
                Save();
            }
            OnChanged();
        }

        // Applies a batch of disk checks: marks missing files and refreshes size / write time.
        public static void UpdateInfo(List<FileCheckResult> results)
        {
            lock (Sync)
            {
                foreach (FileCheckResult r in results)
                {
                    var e = FindInternal(r.FilePath);
                    // Results for paths removed since the check started are ignored.
                    if (e == null) continue;
                    e.Missing = !r.Exists;
                    if (r.Exists)
                    {
                        e.Size = r.Size;
                        e.LastWrite = r.LastWrite;
                    }
                }
                Save();
            }
            OnChanged();
        }

        public static void Remove(string path)
        {
            lock (Sync)
            {
                // Saves only when something was removed, but always raises Changed.
                if (RemoveInternal(path) > 0) Save();
            }
            OnChanged();
        }

        public static int RemoveMissing()
        {
            int n;
            lock (Sync)
            {
                n = _settings.Entries.RemoveAll(e => e.Missing);
                if (n > 0) Save();
            }
            OnChanged();
            return n;
        }

        public static void Clear()
        {
            lock (Sync) { _settings.Entries.Clear(); Save(); }
            OnChanged();
        }

        public static void SetMaxCount(int count)
        {
            lock (Sync) { _settings.MaxCount = Clamp(count); SortAndTrim(); Save(); }
            OnChanged();
        }

        public static void SaveLayout(PaletteLayout layout)
        {
            if (layout == null) return;
            // Stores a copy so later edits by the caller do not leak in. No Changed event is
            // raised.
            lock (Sync) { _settings.Layout = layout.Clone(); Save(); }
        }

        // ---- Internals ----

        private static RecentEntry FindInternal(string path)
        {
            foreach (RecentEntry e in _settings.Entries)
                if (string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }

        private static int RemoveInternal(string path)
        {
            return _settings.Entries.RemoveAll(e =>
                string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase));
        }

        private static void SortAndTrim()
        {
            // Newest first. List.Sort is not stable, so entries with equal LastOpened may swap
            // places.
            _settings.Entries.Sort((a, b) => b.LastOpened.CompareTo(a.LastOpened));
            while (_settings.Entries.Count > _settings.MaxCount) _settings.Entries.RemoveAt(_settings.Entries.Count - 1);
        }

        private static int Clamp(int n) { return n < MinCount ? MinCount : (n > MaxAllowed ? MaxAllowed : n); }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                // File.Create truncates the existing file. Write errors are swallowed, so the
                // in-memory settings stay the live copy.
                using (FileStream fs = File.Create(SettingsFile))
                    new XmlSerializer(typeof(RecentSettings)).Serialize(fs, _settings);
            }
            catch { /* squash disk failure */ }

            // Keep thumbnails only for the drawings still listed here.
            List<string> keep = new List<string>(_settings.Entries.Count);
            foreach (RecentEntry e in _settings.Entries) keep.Add(e.FilePath);
            // Runs even when writing the file failed.
            ThumbStore.Prune(keep);
        }

        private static void OnChanged()
        {
            // The sender is null because the store is static.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}

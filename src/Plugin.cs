/*
 * Plugs the recent-files list into the CAD host. On load it reads the stored list, tracks every
 * open and newly created document, and registers the OSTATNIE command, which shows a palette
 * holding RecentPanel. Opening and saving drawings add paths to RecentStore and queue background
 * refreshes through FileChecker, and closing a drawing refreshes its entry as well. The palette's
 * visibility, dock side, position and size are saved at quit and restored on the first idle after
 * start, or when the palette is first created. OpenFile and OpenFolder are the panel's actions and
 * report problems in message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using ZwSoft.ZwCAD.Runtime;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Windows;
using ZwSoft.ZwCAD.DatabaseServices;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace ZwRecentFiles
{
    public class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Created on first display and kept for the session. While it is null, SaveLayout leaves
        /// the stored layout untouched.
        /// </summary>
        private static PaletteSet _palette;
        /// <summary>
        /// Set once BeginQuit has saved the layout, so Terminate does not save it again.
        /// </summary>
        private static bool _layoutSaved;

        public void Initialize()
        {
            try
            {
                // Loaded first, before tracking begins adding documents to the list.
                RecentStore.Load();

                Application.DocumentManager.DocumentCreated += OnDocumentCreated;
                Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
                // Documents already open at load time get no DocumentCreated event, so they are
                // tracked here.
                foreach (Document doc in Application.DocumentManager)
                    Track(doc);

                Application.BeginQuit += OnBeginQuit;
                // Only a change of COLORTHEME triggers Theme.Refresh, and the name is compared
                // case-insensitively.
                Application.SystemVariableChanged += delegate(object s, SystemVariableChangedEventArgs e)
                {
                    if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                        Theme.Refresh();
                };
                // panel odtwarza ostatni otwarty/zamknięty stan po starcie edytora
                Application.Idle += OnFirstIdle;

                // WriteMessage drops the text when no document is active.
                WriteMessage("\nZwRecentFiles: wpisz OSTATNIE, aby wyświetlić listę ostatnio otwartych plików.");
            }
            catch (Exception ex)
            {
                WriteMessage("\nZwRecentFiles - błąd inicjalizacji: " + ex.Message);
            }
        }

        public void Terminate()
        {
            // Covers an unload that had no BeginQuit; after a quit, the layout was already saved.
            if (!_layoutSaved) SaveLayout();
        }

        // ------------- odruchy programu na zdarzenia -------------

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null) Track(e.Document);
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // rysunek się zamyka - odśwież informacje o jego pliku
            try
            {
                // Unsaved drawings with a non-rooted name are skipped. The full path is used, as
                // OnSaved uses it.
                if (e.Document != null && IsRealFile(e.Document.Name))
                    FileChecker.RefreshAsync(Path.GetFullPath(e.Document.Name));
            }
            catch { }
        }

        /// <summary>
        /// Podpina zapis dokumentu i dopisuje jego plik do listy.
        /// </summary>
        private static void Track(Document doc)
        {
            // po każdym zapisie odśwież wpis
            try
            {
                // Fires after each save of this document's database, and passes the file name from
                // the event arguments rather than doc.Name.
                doc.Database.SaveComplete += delegate(object s, DatabaseIOEventArgs e)
                {
                    OnSaved(e.FileName);
                };
            }
            catch { }

            // plik otwarty z dysku
            try
            {
                string name = doc.Name;
                // A new drawing whose name is not rooted, such as "Drawing1.dwg", is not listed
                // until OnSaved sees its saved path.
                if (!IsRealFile(name)) return;
                RecentStore.Add(name);
                FileChecker.RefreshAsync(Path.GetFullPath(name));
            }
            catch { }
        }

        /// <summary>
        /// Zapis rysunku - plik trafia na listę.
        /// </summary>
        private static void OnSaved(string fileName)
        {
            try
            {
                if (!IsRealFile(fileName)) return;
                // Unlike Track, this normalises to a full path before Add and passes true as the
                // second argument.
                string full = Path.GetFullPath(fileName);
                RecentStore.Add(full, true);
                FileChecker.RefreshAsync(full);
            }
            catch { }
        }

        private static bool IsRealFile(string name)
        {
            // "C:\a\b.dwg" passes, while "Drawing1.dwg", "" and null fail. Whether the file exists
            // is not checked.
            return !string.IsNullOrEmpty(name) && Path.IsPathRooted(name);
        }

        // ------------- komenda OSTATNIE -------------
        [CommandMethod("OSTATNIE")]
        public static void ShowRecentFiles()
        {
            ShowPalette();
        }

        private static void ShowPalette()
        {
            // The palette is built only on the first call; later calls just make it visible again.
            bool created = false;
            if (_palette == null)
            {
                _palette = new PaletteSet("Ostatnie pliki",
                    new Guid("6E3A1F42-8B7D-4C1E-9A55-2D7F0B3C9E14"));
                _palette.Style = PaletteSetStyles.ShowPropertiesMenu |
                                 PaletteSetStyles.ShowCloseButton |
                                 PaletteSetStyles.ShowAutoHideButton;
                _palette.MinimumSize = new System.Drawing.Size(280, 250);

                _palette.Add("Ostatnie pliki", new RecentPanel());
                created = true;
            }
            _palette.Visible = true;
            // The saved layout is applied only right after creation, so later OSTATNIE calls keep
            // the current position.
            if (created) RestoreLayout();
        }

        private static void OnFirstIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes this handler run only once per session.
            Application.Idle -= OnFirstIdle;
            try
            {
                var lay = RecentStore.Layout;
                // Shows the palette at start-up only if a layout was saved while it was visible.
                if (lay.Saved && lay.Visible) ShowPalette();
            }
            catch { }
        }

        private static void OnBeginQuit(object sender, EventArgs e)
        {
            // Saved while the palette still exists, and the flag keeps Terminate from saving a
            // second time.
            SaveLayout();
            _layoutSaved = true;
        }

        private static void SaveLayout()
        {
            if (_palette == null) return;
            try
            {
                // Location and size are recorded even when docked, but RestoreLayout uses the
                // location only for a floating palette.
                RecentStore.SaveLayout(new PaletteLayout
                {
                    Saved = true,
                    Visible = _palette.Visible,
                    Dock = (int)_palette.Dock,
                    X = _palette.Location.X,
                    Y = _palette.Location.Y,
                    Width = _palette.Size.Width,
                    Height = _palette.Size.Height
                });
            }
            catch { }
        }

        private static void RestoreLayout()
        {
            try
            {
                var lay = RecentStore.Layout;
                if (!lay.Saved) return;
                // A floating palette takes the saved bounds only if they exceed 50 pixels each way
                // and reach a screen; otherwise it keeps its current placement.
                if (lay.Dock == (int)DockSides.None)
                {
                    _palette.Dock = DockSides.None;
                    var rect = new System.Drawing.Rectangle(lay.X, lay.Y, lay.Width, lay.Height);
                    if (rect.Width > 50 && rect.Height > 50 && IsOnScreen(rect))
                    {
                        _palette.Location = rect.Location;
                        _palette.Size = rect.Size;
                    }
                }
                else
                {
                    // A docked palette gets its saved side, and its saved size when that exceeds
                    // 50 by 50; the location is not applied.
                    _palette.Dock = (DockSides)lay.Dock;
                    if (lay.Width > 50 && lay.Height > 50) _palette.Size = new System.Drawing.Size(lay.Width, lay.Height);
                }
            }
            catch { }
        }

        private static bool IsOnScreen(System.Drawing.Rectangle r)
        {
            // Only a 30-pixel strip along the top edge must meet a working area. A rectangle at Y
            // = -40 has its strip from -40 to -10, so it fails on a screen whose working area
            // starts at 0.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                if (screen.WorkingArea.IntersectsWith(new System.Drawing.Rectangle(r.X, r.Y, r.Width, 30)))
                    return true;
            return false;
        }

        // ------------- akcje z panelu -------------
        public static void OpenFile(string path)
        {
            // A missing file is first marked as not existing in the store, and then the user
            // decides whether to remove it.
            if (!File.Exists(path))
            {
                RecentStore.UpdateInfo(new List<FileCheckResult>
                {
                    new FileCheckResult { FilePath = path, Exists = false }
                });
                var ans = System.Windows.Forms.MessageBox.Show(
                    "Plik nie istnieje:\n" + path + "\n\nUsunąć go z listy?",
                    "Ostatnie pliki",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                if (ans == System.Windows.Forms.DialogResult.Yes)
                    RecentStore.Remove(path);
                return;
            }
            try
            {
                var dm = Application.DocumentManager;
                foreach (Document doc in dm)
                {
                    // A drawing already open, matched by name regardless of case, is activated
                    // instead of being opened twice, and is added again to the list.
                    if (string.Equals(doc.Name, path, StringComparison.OrdinalIgnoreCase))
                    {
                        dm.MdiActiveDocument = doc;
                        RecentStore.Add(path);
                        return;
                    }
                }
                // A drawing opened here gets onto the list through the DocumentCreated handler and
                // Track.
                dm.Open(path, false);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Nie udało się otworzyć pliku:\n" + path + "\n\n" + ex.Message,
                    "Ostatnie pliki", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public static void OpenFolder(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // The /select switch highlights the file in its folder, and the quotes keep
                    // paths with spaces intact.
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                    return;
                }
                // plik mogł zniknąć, ale katalog pewnie został - otwórz go zamiast komunikatu
                string dir = Path.GetDirectoryName(path);
                // GetDirectoryName returns null for a root path, and the message then shows no
                // directory.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                    return;
                }
                System.Windows.Forms.MessageBox.Show(
                    "Katalog nie istnieje lub jest niedostępny:\n" + dir,
                    "Ostatnie pliki", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Nie udało się otworzyć katalogu:\n" + ex.Message,
                    "Ostatnie pliki", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private static void WriteMessage(string msg)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Nothing is written when no document is active.
            if (doc != null) doc.Editor.WriteMessage(msg);
        }
    }
}

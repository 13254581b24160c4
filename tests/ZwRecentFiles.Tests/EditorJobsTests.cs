/*
 * Drives the add-in end to end through Cad.Run: each test types editor commands and then checks
 * RecentStore, ThumbStore, the palette or Theme.
 */
using System.IO;
using System.Linq;
using Xunit;
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace ZwRecentFiles.Tests
{
    // Jobs 1 to 4 and 9, through the editor stand-in as it loads and drives the add-in.
    public class EditorJobsTests
    {
        [Fact]
        public void LoadTracksDrawingsOpenBeforeAndAfterAndHintsOnTheCommandLine()
        {
            // The drawing opened before NETLOAD, through Run's before lines, must exist first, so
            // a folder is made here; Run's session still sets up settings of its own.
            string dir = Cad.NewSettings();
            string before = Path.Combine(dir, "przed.dwg"), after = Path.Combine(dir, "po.dxf");
            File.WriteAllBytes(before, new byte[0]);
            File.WriteAllBytes(after, new byte[0]);
            File.WriteAllText(Path.Combine(dir, "notatki.txt"), "");
            Cad.Run(cad =>
            {
                cad.Type("OPEN " + after);
                cad.Type("NEW");
                cad.Type("OPEN " + Path.Combine(dir, "notatki.txt"));
                // Newest first; the unsaved NEW drawing and the text file are not listed.
                Assert.Equal(new[] { after, before }, RecentStore.Entries.Select(e => e.FilePath));
                // Loading prints a hint naming the OSTATNIE command, caught by Cad.Out.
                Assert.Contains("wpisz OSTATNIE", cad.Out.ToString());
            }, "OPEN " + before);
        }

        [Fact]
        public void SaveStampsLastSavedAndListsANewDrawing()
        {
            Cad.Run(cad =>
            {
                string opened = cad.File("otwarty.dwg", new byte[0]);
                cad.Type("OPEN " + opened);
                cad.Type("NEW");
                // NEW adds nothing until the drawing is saved.
                Assert.Single(RecentStore.Entries);
                string saved = Path.Combine(cad.Dir, "nowy.dwg");
                cad.Type("SAVE " + saved);
                var entries = RecentStore.Entries;
                // SAVE with a path renames the new drawing, which is then listed first with
                // WasSaved set.
                Assert.Equal(new[] { saved, opened }, entries.Select(e => e.FilePath));
                Assert.True(entries[0].WasSaved);
                Assert.False(entries[1].WasSaved);
            });
        }

        [Fact]
        public void DiskCheckExtractsThePreviewAndMarksAFileGoneOnClose()
        {
            Cad.Run(cad =>
            {
                string path = cad.File("plan.dwg", Cad.Dwg(6, Cad.Image(System.Drawing.Imaging.ImageFormat.Png)));
                cad.Type("OPEN " + path);
                // The check runs off the UI thread; a positive Size marks it done, after which the
                // PNG preview is cached on disk.
                Cad.WaitFor(() => RecentStore.Find(path).Size > 0);
                Assert.NotNull(ThumbStore.Get(path));
                Assert.NotEmpty(Directory.GetFiles(ThumbStore.Folder));

                File.Delete(path);
                // Closing after the delete must lead to a check that marks the entry missing.
                cad.Type("CLOSE");
                Cad.WaitFor(() => RecentStore.Find(path).Missing);
            });
        }

        [Fact]
        public void ColorThemeFlipsTheThemeAndRecoloursThePalette()
        {
            Cad.Run(cad =>
            {
                cad.Type("OSTATNIE");
                RecentPanel panel = Cad.Panel();
                int changed = 0;
                System.EventHandler count = delegate { changed++; };
                Theme.Changed += count;
                try
                {
                    // Value 1 gives the light theme and 0 the dark one; each flip raises
                    // Theme.Changed once and recolours the panel.
                    cad.Type("COLORTHEME 1");
                    Assert.False(Theme.Current.Dark);
                    Assert.Equal(Theme.Current.Back, panel.BackColor);
                    cad.Type("COLORTHEME 0");
                    Assert.True(Theme.Current.Dark);
                    Assert.Equal(Theme.Current.Back, panel.BackColor);
                    Assert.Equal(2, changed);
                    Assert.Equal(0, CadApplication.GetSystemVariable("COLORTHEME"));
                }
                finally { Theme.Changed -= count; }
            });
        }
    }
}

/*
 * Drives the add-in through the Cad harness: each test types commands into one Cad.Run session,
 * shows the palette with OSTATNIE, then inspects the RecentRow controls, the tool bar controls,
 * RecentStore.Entries and the settings XML. Cad.WaitFor polls for palette changes that appear only
 * some time after a command. The layout test also starts separate mono processes through Start, so
 * each run reads the settings that the previous run wrote to RecentStore.SettingsFile.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZwSoft.ZwCAD;
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace ZwRecentFiles.Tests
{
    // Jobs 5 to 8: the OSTATNIE palette, its rows and tool bar, and its layout across starts.
    public class PaletteTests
    {
        [Fact]
        public void OstatnieShowsOneRowPerDrawingNewestFirstWithItsThumbnail()
        {
            Cad.Run(cad =>
            {
                // plan.dwg gets an embedded PNG from Cad.Image and the empty .dxf has none, so the
                // two rows cover both a real preview and the placeholder.
                string plan = cad.File("plan.dwg", Cad.Dwg(6, Cad.Image(ImageFormat.Png)));
                string bare = cad.File("bez podgladu.dxf", new byte[0]);
                cad.Type("OPEN " + plan);
                cad.Type("OPEN " + bare);
                cad.Type("OSTATNIE");
                Assert.True(Cad.Panel().FindForm().Visible);
                // The thumbnail arrives after the rows do, so this waits until ThumbStore holds
                // plan's image and row 1's PictureBox shows that very instance.
                Cad.WaitFor(() => ThumbStore.Get(plan) != null && Cad.Rows().Length == 2 &&
                    Cad.Rows()[1].Controls.OfType<PictureBox>().Single().Image == ThumbStore.Get(plan));
                RecentRow[] rows = Cad.Rows();
                // Newest first: bare was opened last, so it is row 0 and plan is row 1.
                Assert.Equal(new[] { "bez podgladu.dxf", "plan.dwg" }, rows.Select(Cad.NameOf));
                // Assert.Same needs the exact object that ThumbStore.Placeholder returns for this
                // path, not just an equal image.
                Assert.Same(ThumbStore.Placeholder(bare), rows[0].Controls.OfType<PictureBox>().Single().Image);
                // The label tagged gray starts with the folder, then a newline, then the Otwarty
                // text.
                Assert.StartsWith(cad.Dir + "\nOtwarty: ", rows[1].Controls.OfType<Label>().Single(l => "gray".Equals(l.Tag)).Text);
            });
        }

        [Fact]
        public void RowOpenActivatesOrOpensTheDrawingAndRemoveDropsIt()
        {
            Cad.Run(cad =>
            {
                string a = cad.File("a.dwg", new byte[0]), b = cad.File("b.dwg", new byte[0]);
                cad.Type("OPEN " + a);
                cad.Type("OPEN " + b);
                cad.Type("OSTATNIE");
                var docs = CadApplication.DocumentManager;
                // The first IconButton of a row opens its drawing; a is still open, so it is only
                // activated and the document count stays 2.
                Cad.Rows()[1].Controls.OfType<IconButton>().First().PerformClick();
                Assert.Equal(a, docs.MdiActiveDocument.Name);
                Assert.Equal(2, docs.Cast<object>().Count());

                cad.Type("CLOSE");
                // Closing a puts it back at the top of the list, and the rows show this only after
                // some delay.
                Cad.WaitFor(() => Cad.NameOf(Cad.Rows()[0]) == "a.dwg");
                // a is closed now, so the same button opens it again, which brings the count back
                // to 2 with b.
                Cad.Rows()[0].Controls.OfType<IconButton>().First().PerformClick();
                Assert.Equal(a, docs.MdiActiveDocument.Name);
                Assert.Equal(2, docs.Cast<object>().Count());

                // The last IconButton removes its row; row 1 is b here, so only a is left in the
                // store.
                Cad.Rows()[1].Controls.OfType<IconButton>().Last().PerformClick();
                Cad.WaitFor(() => Cad.Rows().Length == 1);
                Assert.Equal(new[] { a }, RecentStore.Entries.Select(e => e.FilePath));
            });
        }

        [Fact]
        public void ToolBarFiltersAreSavedAndRemovesMissingAndTrimsToTheMaximum()
        {
            Cad.Run(cad =>
            {
                string gone = cad.File("usuniety.dwg", new byte[0]);
                string opened = cad.File("otwarty.dxf", new byte[0]);
                string saved = cad.File("zapisany.dwg", new byte[0]);
                // SAVE runs on the drawing opened last, so only zapisany.dwg counts as saved.
                foreach (string path in new[] { gone, opened, saved }) cad.Type("OPEN " + path);
                cad.Type("SAVE");
                File.Delete(gone);
                cad.Type("OSTATNIE");
                ((Button)Cad.Tool(0)).PerformClick();
                // After tool 0 is clicked, the deleted file's row, which is last because it was
                // opened first, gains a label tagged error.
                Cad.WaitFor(() => Cad.Rows().Length == 3 && Cad.Rows()[2].Controls.OfType<Label>().Any(l => "error".Equals(l.Tag)));

                ((CheckBox)Cad.Tool(1)).Checked = true;
                // Tool 1 hides the missing file's row.
                Assert.Equal(new[] { "zapisany.dwg", "otwarty.dxf" }, Cad.Rows().Select(Cad.NameOf));
                ((CheckBox)Cad.Tool(2)).Checked = true;
                // Tool 2 also hides drawings that were never saved.
                Assert.Equal(new[] { "zapisany.dwg" }, Cad.Rows().Select(Cad.NameOf));
                // Both filter states are written to the settings XML.
                string settings = File.ReadAllText(RecentStore.SettingsFile);
                Assert.Contains("<HideMissing>true</HideMissing>", settings);
                Assert.Contains("<OnlySaved>true</OnlySaved>", settings);

                ((Button)Cad.Tool(3)).PerformClick();
                // Tool 3 removes the missing file from the store itself and not just from the
                // view.
                Assert.Equal(new[] { saved, opened }, RecentStore.Entries.Select(e => e.FilePath));
                ((NumericUpDown)Cad.Tool(6)).Value = 1;
                // Lowering the maximum to 1 trims the older entry at once and stores the new
                // maximum.
                Assert.Equal(new[] { saved }, RecentStore.Entries.Select(e => e.FilePath));
                Assert.Contains("<MaxCount>1</MaxCount>", File.ReadAllText(RecentStore.SettingsFile));
            });
        }

        [Fact]
        public void PaletteLayoutIsSavedOnQuitAndRestoredAtTheNextStart()
        {
            // The path is captured inside the session so it can be read after the session ends;
            // the X check shows that the layout was written when that session closed.
            string settings = null;
            Cad.Run(cad =>
            {
                settings = RecentStore.SettingsFile;
                cad.Type("OSTATNIE");
                Form palette = Cad.Panel().FindForm();
                palette.Location = new Point(120, 90);
                palette.Size = new Size(360, 300);
            });
            Assert.Contains("<X>120</X>", File.ReadAllText(settings));

            // The next start reopens it at that place and size, and saves them again when it quits.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<X>120</X>", "<X>121</X>"));
            // X was edited between runs, so 121 in the result proves that the next start read the
            // file before it wrote the layout back.
            string quit = Start();
            Assert.Contains("<X>121</X>", quit);
            Assert.Contains("<Y>90</Y>", quit);
            Assert.Contains("<Width>360</Width>", quit);
            Assert.Contains("<Height>300</Height>", quit);

            // One saved off every screen keeps the default placement.
            File.WriteAllText(settings, quit.Replace("<X>121</X>", "<X>-5000</X>"));
            // When X is -5000, the layout written back on quit has X set to 40.
            Assert.Contains("<X>40</X>", Start());
        }

        // Starts the editor stand-in with the add-in, types QUIT, and returns the settings it left.
        private static string Start()
        {
            // Runs Program's assembly under mono with the add-in assembly as its argument; each
            // path is quoted so that spaces survive.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" \"" + typeof(Plugin).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process editor = Process.Start(start))
            {
                editor.StandardInput.WriteLine("QUIT");
                // Reading stdout to the end before waiting stops the child from blocking on a full
                // pipe; the wait is allowed 30 seconds.
                editor.StandardOutput.ReadToEnd();
                Assert.True(editor.WaitForExit(30000));
            }
            return File.ReadAllText(RecentStore.SettingsFile);
        }
    }
}

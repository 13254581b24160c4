/*
 * Checks RecentStore, CadThumbnail and ThumbStore directly, without typing commands. Each test
 * first calls Cad.NewSettings and uses the folder it returns for test files, then writes settings
 * or drawings, calls Load, Add, SetMaxCount or Prune, and inspects the list, the rewritten XML or
 * the thumbnail folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace ZwRecentFiles.Tests
{
    // The rules the jobs rest on: settings.xml's versions, the list's keys and bounds, previews.
    public class RulesTests
    {
        [Fact]
        public void LoadTakesTheV1ListRaisesTheOldDefaultAndResetsAMalformedFile()
        {
            Cad.NewSettings();
            // A file with no Version element holds the list as Files strings and sets MaxCount to
            // 15.
            File.WriteAllText(RecentStore.SettingsFile, "<RecentSettings><MaxCount>15</MaxCount>" +
                "<Files><string>/rys/1.dwg</string><string>/rys/2.dxf</string></Files></RecentSettings>");
            RecentStore.Load();
            // A v1 MaxCount of 15 is raised to 50, and the file is rewritten as v2 with no Files
            // element.
            Assert.Equal(50, RecentStore.MaxCount);
            Assert.Equal(new[] { "/rys/1.dwg", "/rys/2.dxf" }, RecentStore.Entries.Select(e => e.FilePath));
            string saved = File.ReadAllText(RecentStore.SettingsFile);
            Assert.Contains("<Version>2</Version>", saved);
            Assert.DoesNotContain("<Files>", saved);

            // 15 chosen under v2 stays.
            File.WriteAllText(RecentStore.SettingsFile, "<RecentSettings><MaxCount>15</MaxCount><Version>2</Version></RecentSettings>");
            RecentStore.Load();
            Assert.Equal(15, RecentStore.MaxCount);

            // This truncated XML can't be parsed, so Load falls back to 50 and an empty list and
            // writes a v2 file.
            File.WriteAllText(RecentStore.SettingsFile, "<RecentSettings><MaxCount>");
            RecentStore.Load();
            Assert.Equal(50, RecentStore.MaxCount);
            Assert.Empty(RecentStore.Entries);
            Assert.Contains("<Version>2</Version>", File.ReadAllText(RecentStore.SettingsFile));
        }

        [Fact]
        public void AddKeepsOneEntryPerFileSkipsOtherExtensionsAndTrimsToMaxCount()
        {
            string dir = Cad.NewSettings();
            RecentStore.Load();
            // The working directory is changed only to resolve a relative path and is restored in
            // finally so that later tests are unaffected.
            string cwd = Environment.CurrentDirectory;
            try
            {
                RecentStore.Add(Path.Combine(dir, "a.dwg"));
                RecentStore.Add(Path.Combine(dir, "b.dxf"));
                // c.txt is skipped because of its extension.
                RecentStore.Add(Path.Combine(dir, "c.txt"));
                Environment.CurrentDirectory = dir;
                // A.DWG resolves in dir and matches a.dwg ignoring case, so that entry moves to
                // the front with its stored spelling, which gives the order a, b.
                RecentStore.Add("A.DWG");
            }
            finally { Environment.CurrentDirectory = cwd; }
            Assert.Equal(new[] { "a.dwg", "b.dxf" }, RecentStore.Entries.Select(e => Path.GetFileName(e.FilePath)));

            // 0 is out of range and clamped to MinCount, and the list is trimmed to its newest
            // entry, a.dwg.
            RecentStore.SetMaxCount(0);
            Assert.Equal(RecentStore.MinCount, RecentStore.MaxCount);
            Assert.Equal(new[] { "a.dwg" }, RecentStore.Entries.Select(e => Path.GetFileName(e.FilePath)));
        }

        [Fact]
        public void CadThumbnailReadsADwgBmpAndDxfHexAndRefusesAWrongSentinel()
        {
            string dir = Cad.NewSettings();
            string dwg = Path.Combine(dir, "bmp.dwg"), dxf = Path.Combine(dir, "hex.dxf"), bad = Path.Combine(dir, "zly.dwg");
            // The DWG embeds the Cad.Dib bitmap and the DXF holds the same DIB as hex; each must
            // decode to 8 by 6 with red at (1, 1).
            File.WriteAllBytes(dwg, Cad.Dwg(2, Cad.Dib()));
            File.WriteAllBytes(dxf, Cad.Dxf(Cad.Dib()));
            // The extra argument to Cad.Dwg builds a file that Load must refuse by returning null.
            File.WriteAllBytes(bad, Cad.Dwg(6, Cad.Image(ImageFormat.Png), 0x1E));
            foreach (string path in new[] { dwg, dxf })
            {
                using (var img = (Bitmap)CadThumbnail.Load(path))
                {
                    Assert.Equal(new Size(8, 6), img.Size);
                    Assert.Equal(Color.Red.ToArgb(), img.GetPixel(1, 1).ToArgb());
                }
            }
            Assert.Null(CadThumbnail.Load(bad));
        }

        [Fact]
        public void PruneKeepsOnlyTheThumbnailsOfListedFiles()
        {
            Cad.NewSettings();
            ThumbStore.Save("/rys/zostaje.dwg", new Bitmap(4, 4));
            ThumbStore.Save("/rys/znika.dwg", new Bitmap(4, 4));
            // Prune compares paths ignoring case, so the upper-case path still keeps zostaje's
            // thumbnail, and the single remaining file shows that znika's was deleted.
            ThumbStore.Prune(new[] { "/RYS/ZOSTAJE.dwg" });
            Assert.True(ThumbStore.Has("/rys/zostaje.dwg"));
            Assert.False(ThumbStore.Has("/rys/znika.dwg"));
            Assert.Single(Directory.GetFiles(ThumbStore.Folder));
        }
    }
}

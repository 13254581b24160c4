using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZwSoft.ZwCAD;

// The store, the palette and the editor stand-in are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZwRecentFiles.Tests
{
    // One editor session for a test: settings under a fresh ApplicationData, the add-in NETLOADed,
    // commands typed on the one UI thread that every session shares; QUIT at the end.
    internal sealed class Cad
    {
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        public readonly string Dir;
        public readonly StringWriter Out = new StringWriter();

        static Cad()
        {
            var ui = new Thread(() => { foreach (Action a in UiWork.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        private Cad()
        {
            Dir = NewSettings();
            Console.SetOut(Out);
        }

        // A fresh ApplicationData (XDG_CONFIG_HOME on Mono) with default settings, which the next
        // RecentStore.Load reads in place of the last test's; drawings go beside it.
        public static string NewSettings()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zwrf-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            Directory.CreateDirectory(Path.GetDirectoryName(RecentStore.SettingsFile));
            System.IO.File.WriteAllText(RecentStore.SettingsFile, "<RecentSettings />");
            return dir;
        }

        public static void Run(Action<Cad> test, params string[] before)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    var cad = new Cad();
                    try
                    {
                        foreach (string line in before) cad.Type(line);
                        cad.Type("NETLOAD " + typeof(Plugin).Assembly.Location);
                        test(cad);
                    }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                    finally
                    {
                        cad.Type("QUIT");
                        // As a new process would, the next session starts without this one's list, which
                        // a disk check still running could otherwise write into its settings, and palette.
                        RecentStore.Clear();
                        FieldInfo palette = typeof(Plugin).GetField("_palette", BindingFlags.NonPublic | BindingFlags.Static);
                        ((Form)palette.GetValue(null))?.Dispose();
                        palette.SetValue(null, null);
                        typeof(Plugin).GetField("_layoutSaved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null) error.Throw();
        }

        public void Type(string command) { Program.Execute(command); }

        public string File(string name, byte[] bytes)
        {
            string path = Path.Combine(Dir, name);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        // Pumps the UI thread until the condition holds.
        public static void WaitFor(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // The OSTATNIE palette's panel, once it exists.
        public static RecentPanel Panel()
        {
            return Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<RecentPanel>()).Single();
        }

        public static RecentRow[] Rows()
        {
            Control list = Panel().Controls.Cast<Control>().Single(c => "list".Equals(c.Tag));
            return list.Controls.OfType<RecentRow>().OrderBy(r => r.Top).ToArray();
        }

        public static string NameOf(RecentRow row) { return row.Controls.OfType<NameLabel>().Single().Text; }

        public static Control Tool(int index)
        {
            return Panel().Controls.OfType<FlowLayoutPanel>().Single().Controls[index];
        }

        // ---- small drawings ----

        public static byte[] Image(ImageFormat format)
        {
            using (var bmp = new Bitmap(8, 6))
            using (var ms = new MemoryStream())
            {
                bmp.SetPixel(1, 1, Color.Red);
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        // A BMP without its 14-byte file header, as DWG and DXF previews hold it.
        public static byte[] Dib() { return Image(ImageFormat.Bmp).Skip(14).ToArray(); }

        // A DWG whose preview section at 32 lists one image: code 6 PNG, code 2 BMP.
        public static byte[] Dwg(byte code, byte[] image, byte sentinel = 0x1F)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("AC1032"));
            w.Write(new byte[7]);
            w.Write(32);
            w.Write(new byte[15]);
            w.Write(new byte[] { sentinel, 0x25, 0x6D, 0x07 });
            w.Write(new byte[12]);
            w.Write(image.Length + 10);
            w.Write((byte)1);
            w.Write(code);
            w.Write(62);
            w.Write(image.Length);
            w.Write(image);
            return ms.ToArray();
        }

        public static byte[] Dxf(byte[] dib)
        {
            var s = new StringBuilder("0\nSECTION\n2\nTHUMBNAILIMAGE\n90\n" + dib.Length + "\n");
            string hex = BitConverter.ToString(dib).Replace("-", "");
            for (int i = 0; i < hex.Length; i += 64)
                s.Append("310\n").Append(hex.Substring(i, Math.Min(64, hex.Length - i))).Append('\n');
            s.Append("0\nENDSEC\n0\nEOF\n");
            return Encoding.ASCII.GetBytes(s.ToString());
        }
    }
}

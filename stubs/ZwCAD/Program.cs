// Stand-in for the CAD editor program: it NETLOADs the add-ins named on its command line, runs the
// Windows Forms loop, and takes one typed command a line from standard input, run on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Runtime;
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace ZwSoft.ZwCAD
{
    public static class Program
    {
        private static readonly List<IExtensionApplication> AddIns = new List<IExtensionApplication>();
        private static readonly Dictionary<string, MethodInfo> Commands =
            new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        [STAThread]
        public static void Main(string[] args)
        {
            var ui = new Control();
            ui.CreateControl();
            foreach (string dll in args) Execute("NETLOAD " + dll);

            Func<string, bool> run = line =>
            {
                bool goOn = Execute(line);
                if (!goOn) System.Windows.Forms.Application.Exit();
                return goOn;
            };
            // Commands are read once the editor is idle, as a user types them after it has started.
            EventHandler ready = null;
            ready = delegate
            {
                System.Windows.Forms.Application.Idle -= ready;
                new Thread(() =>
                {
                    string line;
                    do
                    {
                        Console.Write("\nPolecenie: ");
                        line = Console.ReadLine();
                    }
                    while (line != null && (bool)ui.Invoke(run, line));
                    if (line == null) ui.Invoke(run, "QUIT");
                }) { IsBackground = true }.Start();
            };
            System.Windows.Forms.Application.Idle += ready;
            System.Windows.Forms.Application.Run();
        }

        // Runs one typed command; false when the editor quits.
        public static bool Execute(string line)
        {
            string cmd = line.Trim(), arg = "";
            int space = cmd.IndexOf(' ');
            if (space > 0)
            {
                arg = cmd.Substring(space + 1).Trim().Trim('"');
                cmd = cmd.Substring(0, space);
            }
            DocumentCollection dm = CadApplication.DocumentManager;
            try
            {
                switch (cmd.ToUpperInvariant())
                {
                    // An empty line does nothing here; at the editor's command prompt Enter
                    // repeats the last command.
                    case "":
                        break;
                    case "NETLOAD":
                        NetLoad(arg);
                        break;
                    case "OPEN":
                        dm.Open(arg, false);
                        break;
                    case "NEW":
                        dm.New();
                        break;
                    case "SAVE":
                        Save(dm.MdiActiveDocument, arg);
                        break;
                    case "CLOSE":
                        if (dm.MdiActiveDocument != null) dm.Close(dm.MdiActiveDocument);
                        break;
                    case "COLORTHEME":
                        CadApplication.SetSystemVariable("COLORTHEME", int.Parse(arg));
                        break;
                    case "QUIT":
                        Quit();
                        return false;
                    default:
                        MethodInfo command;
                        if (Commands.TryGetValue(cmd, out command)) command.Invoke(null, null);
                        else Console.Write("\nNieznane polecenie: " + cmd);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Write("\n" + cmd + ": " + ex.GetBaseException().Message);
            }
            return true;
        }

        private static void NetLoad(string path)
        {
            Assembly asm = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (Type type in asm.GetTypes())
            {
                // Only public static methods are registered here, while the editor also runs
                // CommandMethod instance methods.
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        Commands[a.GlobalName] = m;
                if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(type);
                    AddIns.Add(app);
                    app.Initialize();
                }
            }
        }

        // SAVE [path]: to the drawing's own file, or to path, which the drawing then takes as its name.
        private static void Save(Document doc, string path)
        {
            if (doc == null) throw new InvalidOperationException("Brak otwartego rysunku.");
            if (path.Length > 0) doc.Name = Path.GetFullPath(path);
            else if (!Path.IsPathRooted(doc.Name)) throw new InvalidOperationException("Podaj plik: SAVE <plik>");
            doc.Database.SaveAs(doc.Name);
        }

        // The editor closes: BeginQuit, then each add-in's Terminate; nothing of this session stays.
        private static void Quit()
        {
            CadApplication.Quit();
            foreach (IExtensionApplication app in AddIns) app.Terminate();
            AddIns.Clear();
            Commands.Clear();
            CadApplication.Reset();
        }
    }
}

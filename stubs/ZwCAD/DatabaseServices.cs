// Stand-in for the CAD editor's database API (ZwSoft.ZwCAD.DatabaseServices) and its command line
// (ZwSoft.ZwCAD.EditorInput): only the members the add-in calls.
using System;
using System.IO;

namespace ZwSoft.ZwCAD.DatabaseServices
{
    public class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }

        public string FileName { get; private set; }
    }

    // A drawing's contents: the bytes it was opened from, none for a new one.
    public class Database
    {
        internal byte[] Bytes = new byte[0];

        public event EventHandler<DatabaseIOEventArgs> SaveComplete;

        internal void SaveAs(string fileName)
        {
            File.WriteAllBytes(fileName, Bytes);
            SaveComplete?.Invoke(this, new DatabaseIOEventArgs(fileName));
        }
    }
}

namespace ZwSoft.ZwCAD.EditorInput
{
    // The command line is standard output.
    public class Editor
    {
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }
    }
}

// Stand-in for the CAD editor's application API (ZwSoft.ZwCAD.ApplicationServices): the open
// drawings, their events and the system variables. Only the members the add-in calls, and what the
// editor program (Program.cs) needs to play its part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;

namespace ZwSoft.ZwCAD.ApplicationServices
{
    public class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor();
        }

        // The full path of a drawing from disk; a bare name such as Drawing1.dwg for a new one.
        public string Name { get; internal set; }
        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }

        public Document Document { get; private set; }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        private int _newCount;

        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;

        public Document MdiActiveDocument { get; set; }

        public IEnumerator GetEnumerator()
        {
            return _docs.ToArray().GetEnumerator();
        }

        public Document Open(string fileName, bool forReadOnly)
        {
            string full = Path.GetFullPath(fileName);
            if (!File.Exists(full)) throw new FileNotFoundException("Nie znaleziono pliku: " + full, full);
            var doc = new Document(full);
            doc.Database.Bytes = File.ReadAllBytes(full);
            return Created(doc);
        }

        // NEW: an unsaved drawing, its name not a rooted path.
        internal Document New()
        {
            return Created(new Document("Drawing" + (++_newCount) + ".dwg"));
        }

        private Document Created(Document doc)
        {
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (MdiActiveDocument == doc)
                MdiActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
        }
    }
}

namespace ZwSoft.ZwCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        static Application()
        {
            Reset();
        }

        public static DocumentCollection DocumentManager { get; private set; }

        public static event EventHandler BeginQuit;
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        // The editor is idle when its Windows Forms loop is.
        public static event EventHandler Idle
        {
            add { System.Windows.Forms.Application.Idle += value; }
            remove { System.Windows.Forms.Application.Idle -= value; }
        }

        public static object GetSystemVariable(string name)
        {
            object value;
            return Variables.TryGetValue(name, out value) ? value : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            Variables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        internal static void Quit()
        {
            BeginQuit?.Invoke(null, EventArgs.Empty);
        }

        // A fresh editor: no drawings, no handlers, the system variables at their start values.
        internal static void Reset()
        {
            DocumentManager = new DocumentCollection();
            BeginQuit = null;
            SystemVariableChanged = null;
            Variables.Clear();
            Variables["COLORTHEME"] = 0;
        }
    }
}

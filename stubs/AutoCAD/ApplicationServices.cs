// Stand-in for Autodesk.AutoCAD.ApplicationServices (and .Core): the application object, the open
// documents and their locks. The documents are held by the console host (Host.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoCadStandIn;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Host.Current.Documents;

        /// <summary>The release of the API: R25.0 for the .NET 8 flavour, R24.3 for .NET Framework.</summary>
#if NETFRAMEWORK
        public static Version Version { get; } = new Version(24, 3);
#else
        public static Version Version { get; } = new Version(25, 0);
#endif

        public static Windows.Window MainWindow { get; } = new Windows.Window();

        public static object GetSystemVariable(string name) => Host.Current.GetSystemVariable(name);

        public static void SetSystemVariable(string name, object value) => Host.Current.SetSystemVariable(name, value);

        /// <summary>A message box in AutoCAD; the console host prints it.</summary>
        public static void ShowAlertDialog(string message) => Host.Current.Write("\n** " + message + " **");

        /// <summary>Shows a window without blocking; the window is whatever object has a Show() method.</summary>
        public static void ShowModelessWindow(object window)
        {
            var show = window?.GetType().GetMethod("Show", Type.EmptyTypes) ?? throw new ArgumentException("eInvalidInput: not a window");
            show.Invoke(window, null);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    /// <summary>The open documents; commands act on the active one.</summary>
    public sealed class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> _docs = new List<Document>();
        private Document _active;
        private int _untitled;

        public int Count => _docs.Count;

        public Document MdiActiveDocument
        {
            get => _active;
            set => _active = value == null || _docs.Contains(value) ? value : throw new ArgumentException("eInvalidInput: document is not open");
        }

        /// <summary>Opens a drawing file of the stand-in and makes it the active document.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            string path = Path.GetFullPath(fileName);
            if (!File.Exists(path)) throw new FileNotFoundException("eFileNotFound", path);
            var db = new Database(false, false);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            db.LoadNestedXrefs();
            return Activate(new Document(db, path));
        }

        /// <summary>A new, unsaved drawing (Drawing1.dwg, Drawing2.dwg, ...).</summary>
        internal Document AddNew() => Activate(new Document(new Database(true, false), "Drawing" + ++_untitled + ".dwg"));

        private Document Activate(Document doc)
        {
            _docs.Add(doc);
            return _active = doc;
        }

        internal void Close(Document doc)
        {
            _docs.Remove(doc);
            if (_active == doc) _active = _docs.LastOrDefault();
        }

        public IEnumerator<Document> GetEnumerator() => _docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Document
    {
        internal Document(Database db, string name)
        {
            Database = db;
            Name = name;
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        internal List<ObjectId> PickFirst = new List<ObjectId>();

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues text as if typed at the command line; it runs when the current command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
            Host.Current.Queue(command);
        }

        /// <summary>Closes the document without saving it.</summary>
        public void CloseAndDiscard() => Host.Current.CloseDocument(this);
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }
}

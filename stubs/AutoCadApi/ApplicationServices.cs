// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (+ .Core): the application, its documents and
// system variables, driven by the console host in AcCoreConsoleStandIn.HostSession. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AcCoreConsoleStandIn;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// Application state for a console host: a static collection of documents, each wrapping a
    /// database and an editor, with one active document whose database becomes the working
    /// database. It also holds a small table of system variables and the dialog helpers. The acmgd
    /// Application forwards every member to Core.Application, so both share one state.
    /// </summary>
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public sealed partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }

    /// <summary>A host window: the stand-in has no windows of its own, so its handle is zero.</summary>
    public partial class Window
    {
        public IntPtr Handle => IntPtr.Zero;
        public bool Visible { get; set; } = true;
        public string Text { get; set; } = "AutoCAD";
    }

    public sealed partial class DocumentLock : IDisposable
    {
        /// <summary>
        /// Disposing releases nothing, and LockDocument locks nothing. In AutoCAD, the lock holds
        /// the document until it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed partial class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public Window Window { get; } = new Window();
        /// <summary>
        /// This is always false here, even when Open is called with forReadOnly. AutoCAD reports a
        /// read-only document as read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsActive => Application.DocumentManager.MdiActiveDocument == this;
        public Hashtable UserData { get; } = new Hashtable();
        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// The activate, wrapUpInactiveDoc and echoCommand flags are ignored in this stub.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            HostSession.SendString(command);

        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));

        public void CloseAndDiscard() => Application.DocumentManager.Close(this);
        public void CloseAndSave(string fileName)
        {
            Database.SaveAs(fileName, DwgVersion.Current);
            Application.DocumentManager.Close(this);
        }
    }

    public sealed partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document _active;
        private int _unnamed;

        public int Count => _documents.Count;
        public bool IsApplicationContext => false;
        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value == null || value == _active || !_documents.Contains(value)) return;
                _active = value;
                HostApplicationServices.WorkingDatabase = value.Database;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public Document GetDocument(Database database) => _documents.FirstOrDefault(d => d.Database == database);
        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        /// <summary>Opens a drawing file (or a new empty drawing when the file does not exist) and makes it active.</summary>
        public Document Open(string fileName, bool forReadOnly = false, string password = null)
        {
            Database database = new Database(false, true);
            string full = System.IO.Path.GetFullPath(fileName);
            if (System.IO.File.Exists(full)) database.ReadDwgFile(full, System.IO.FileShare.Read, true, "");
            else { database.BuildDefaults(); database.Filename = full; }
            return AddDocument(new Document(database, full));
        }

        /// <summary>A new drawing (QNEW), named DrawingN.dwg until it is saved.</summary>
        public Document Add(string templateFileName)
        {
            // The template file name is ignored, so the new drawing is built from the stub's
            // defaults. AutoCAD starts the new drawing from the template.
            Database database = new Database(true, false);
            return AddDocument(new Document(database, "Drawing" + (++_unnamed) + ".dwg"));
        }

        private Document AddDocument(Document document)
        {
            _documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!_documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Remove(document);
            if (_active == document)
            {
                _active = null;
                if (_documents.Count > 0) MdiActiveDocument = _documents[_documents.Count - 1];
                else HostApplicationServices.WorkingDatabase = null;
            }
        }
    }

    /// <summary>The AutoCAD application (acmgd): shares its state with Core.Application.</summary>
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Version Version => Core.Application.Version;
        public static Window MainWindow => Core.Application.MainWindow;
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static event SystemVariableChangedEventHandler SystemVariableChanged
        { add => Core.Application.SystemVariableChanged += value; remove => Core.Application.SystemVariableChanged -= value; }
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static DialogResult ShowModalDialog(Form form) => Core.Application.ShowModalDialog(form);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form) => Core.Application.ShowModalDialog(owner, form, true);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form, bool persistSizeAndPosition) => Core.Application.ShowModalDialog(owner, form, persistSizeAndPosition);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

        /// <summary>The COM application object, reached late-bound (see Interop.AcadApplication).</summary>
        public static object AcadApplication => Interop.AcadApplication.Instance;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        /// <summary>
        /// Only these variables are known. Setting one stores any value without the type and range
        /// checks that AutoCAD makes.
        /// </summary>
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "MENUNAME", "" }, { "WSCURRENT", "Drafting & Annotation" }, { "FILEDIA", (short)0 }, { "CMDECHO", (short)1 },
            { "OSMODE", (short)0 }, { "PICKFIRST", (short)1 }, { "TEXTSIZE", 2.5 }, { "DIMSCALE", 1.0 }, { "LTSCALE", 1.0 },
            { "TILEMODE", (short)1 }, { "CTAB", "Model" }, { "INSUNITS", (short)6 }, { "LUPREC", (short)4 },
            { "LUNITS", (short)2 },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; internal set; } = new Version(25, 0);
        public static Window MainWindow { get; } = new Window();
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "CMDACTIVE": return (short)(HostSession.CommandActive ? 1 : 0);
                case "DWGNAME": return System.IO.Path.GetFileName(DocumentManager.MdiActiveDocument?.Name ?? "");
                case "DWGPREFIX":
                    string n = DocumentManager.MdiActiveDocument?.Database.Filename ?? "";
                    return n.Length == 0 ? "" : System.IO.Path.GetDirectoryName(n) + System.IO.Path.DirectorySeparatorChar;
                case "CLAYER":
                    Database db = DocumentManager.MdiActiveDocument?.Database;
                    return db == null ? "0" : ((LayerTableRecord)db.Clayer.GetObject(OpenMode.ForRead)).Name;
                case "DBMOD": return (short)(DocumentManager.MdiActiveDocument?.Database.Modified == true ? 1 : 0);
                case "ACADVER": return Version.Major + "." + Version.Minor + "s (LMS Tech)";
            }
            if (Variables.TryGetValue(name, out object value)) return value;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "CLAYER", StringComparison.OrdinalIgnoreCase))
            {
                Database db = DocumentManager.MdiActiveDocument.Database;
                db.Clayer = db.LayerTable[(string)value];
            }
            else if (!Variables.ContainsKey(name) && !string.Equals(name, "RE-INIT", StringComparison.OrdinalIgnoreCase))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name);
            else Variables[name] = value;
            if (string.Equals(name, "RE-INIT", StringComparison.OrdinalIgnoreCase) && (Convert.ToInt32(value) & 16) != 0) HostSession.LoadProgramParameters();
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant(), true));
        }

        public static DialogResult ShowModalDialog(Form form) => ShowModalDialog(null, form, true);
        /// <summary>
        /// persistSizeAndPosition is ignored. With no owner, the form gets no AutoCAD main window
        /// as its parent.
        /// </summary>
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form, bool persistSizeAndPosition) =>
            owner == null ? form.ShowDialog() : form.ShowDialog(owner);
        /// <summary>
        /// The message is written to the console instead of the modal alert box that AutoCAD shows.
        /// </summary>
        public static void ShowAlertDialog(string message) => HostSession.Write("\n[alert] " + message + "\n");

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

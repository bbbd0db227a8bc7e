// Stands in for AutoCAD's application services (Autodesk.AutoCAD.ApplicationServices and its
// Core): the application with its system variables and Idle, the open documents, document locks
// and the command and AutoLISP events a document raises.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode { Write = 8 }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class LispWillStartEventArgs : EventArgs
    {
        internal LispWillStartEventArgs(string firstLine) { FirstLine = firstLine; }
        public string FirstLine { get; }
    }

    public delegate void LispWillStartEventHandler(object sender, LispWillStartEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    /// <summary>A lock taken or given back; while it is being taken, a handler may veto it, and the command does not start.</summary>
    public sealed class DocumentLockModeChangedEventArgs : EventArgs
    {
        readonly bool release;

        internal DocumentLockModeChangedEventArgs(string globalCommandName, bool release)
        {
            GlobalCommandName = globalCommandName;
            this.release = release;
        }

        /// <summary>The command taking the lock; "#" before it when the lock is given back.</summary>
        public string GlobalCommandName { get; }
        internal bool Vetoed { get; private set; }

        public void Veto()
        {
            if (release) throw new Exception(ErrorStatus.NotApplicable);
            Vetoed = true;
        }
    }

    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    /// <summary>The open drawings; one of them is active.</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        internal readonly List<Document> documents = new List<Document>();

        internal DocumentCollection() { }

        public Document MdiActiveDocument { get; private set; }
        public IEnumerator GetEnumerator() => documents.ToList().GetEnumerator();

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        internal void Opened(Document doc)
        {
            documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Activate(doc);
        }

        internal void Activate(Document doc)
        {
            MdiActiveDocument = doc;
        }

        internal void Closing(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            documents.Remove(doc);
            if (MdiActiveDocument == doc) Activate(documents.LastOrDefault());
        }

        /// <summary>Tells the handlers; true when one of them vetoed.</summary>
        internal bool LockChanged(string name, bool release)
        {
            var e = new DocumentLockModeChangedEventArgs(name, release);
            DocumentLockModeChanged?.Invoke(this, e);
            return e.Vetoed;
        }
    }

    /// <summary>A document's lock; disposing gives it back.</summary>
    public sealed class DocumentLock : IDisposable
    {
        readonly string name;
        bool released;

        internal DocumentLock(string name) { this.name = name; }

        public void Dispose()
        {
            if (released) return;
            released = true;
            Core.Application.DocumentManager.LockChanged("#" + name, true);
        }
    }

    /// <summary>An open drawing: its database, its editor and its command line.</summary>
    public sealed class Document
    {

        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
            CommandLine = new global::AutoCAD.StandIn.CommandLine(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>The drawing's file name, or Drawing1.dwg and so on for one never saved.</summary>
        public string Name { get; }
        internal bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;
        internal global::AutoCAD.StandIn.CommandLine CommandLine { get; }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event LispWillStartEventHandler LispWillStart;
        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;
        public event EventHandler ImpliedSelectionChanged;

        public DocumentLock LockDocument() => LockDocument(DocumentLockMode.Write, "", "", true);

        /// <summary>Takes a lock for the named command; a vetoed lock throws, and nothing is locked.</summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            if (Core.Application.DocumentManager.LockChanged(globalCommandName ?? "", false))
                throw new Exception(ErrorStatus.LockViolation);
            return new DocumentLock(globalCommandName ?? "");
        }

        /// <summary>Queues text as if typed at the command line; it runs once AutoCAD is idle.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate && !IsActive) Core.Application.DocumentManager.Activate(this);
            CommandLine.Add(command, echoCommand);
        }

        internal void OnCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void OnCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void OnCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void OnCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
        internal void OnLispWillStart(string firstLine) => LispWillStart?.Invoke(this, new LispWillStartEventArgs(firstLine));
        internal void OnLispEnded() => LispEnded?.Invoke(this, EventArgs.Empty);
        internal void OnLispCancelled() => LispCancelled?.Invoke(this, EventArgs.Empty);
        internal void OnImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The application: its documents, its system variables, and Idle between commands.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The release of AutoCAD's API this stand-in follows (R24.3, AutoCAD 2024).</summary>
        public static Version Version => typeof(Application).Assembly.GetName().Version;

        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        internal static void OnIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) => global::AutoCAD.StandIn.SystemVariables.Get(name);

        public static void SetSystemVariable(string name, object value)
        {
            global::AutoCAD.StandIn.SystemVariables.Set(name, value);
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant()));
        }

        /// <summary>Shows a WPF window modally (the stand-in has no main window to own it).</summary>
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application as acmgd names it: the same documents and variables as Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
    }
}

namespace Autodesk.AutoCAD.Internal
{
    [Flags]
    public enum CommandTypeFlags { NoneCmd = 0, CoreCmd = 1, ARXCmd = 2, LispCmd = 4 }

    public static class Utils
    {
        /// <summary>Who answers to name: AutoCAD itself, a loaded application ([CommandMethod]) or AutoLISP (defun c:).</summary>
        public static CommandTypeFlags IsCommandNameInUse(string name) => global::AutoCAD.StandIn.Session.Kind(name);
    }
}

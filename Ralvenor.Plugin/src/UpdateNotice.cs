using System;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Ralvenor.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// Tells the user, in the command line and nowhere else, that a newer build exists.
    /// The check runs on its own thread: the server can be slow or absent, and none of
    /// that may slow AutoCAD down. The line is written on Idle, once the check is done
    /// and a drawing is active.
    /// </summary>
    static class UpdateNotice
    {
        /// <summary>
        /// Both fields are written on the worker thread and read on Idle. found is set before
        /// ready, so once ready is true, found no longer changes.
        /// </summary>
        static volatile string found;
        static volatile bool ready;

        public static void Start()
        {
            new Thread(() =>
            {
                try { found = Updates.Check(); }
                catch (Exception ex) { Log.Write("updates: " + ex.GetType().Name + " " + ex.Message); }
                // Set even when Check throws, so OnIdle still unsubscribes, with found left null.
                ready = true;
            }) { IsBackground = true, Name = "ralvenor-updates" }.Start();
            AcApp.Idle += OnIdle;
        }

        // Idle keeps coming for the whole session, so the handler removes itself once it has decided.
        // With an update to report it waits until there is an active document to write to.
        static void OnIdle(object sender, EventArgs e)
        {
            if (!ready) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // With a line to write but no drawing, keep waiting for a later Idle.
            if (found != null && doc == null) return;
            AcApp.Idle -= OnIdle;
            if (found == null) return;
            try
            {
                doc.Editor.WriteMessage("\n" + Updates.Line(found, Updates.WhatsNew(1, out _).Count > 0) + "\n");
            }
            catch (Exception ex) { Log.Write("updates: line " + ex.Message); }
            AiPalette.Retheme();
        }
    }
}

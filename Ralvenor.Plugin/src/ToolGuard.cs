using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Ralvenor.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// Vetoes commands that must not run while one of the plugin's own AutoLISP tools is running.
    /// A tool counts as running from the moment AutoLISP starts a call to it until that call
    /// ends or is cancelled; each lock change in that time is checked against the blocked list.
    /// </summary>
    public static class ToolGuard
    {
        static readonly object gate = new object();
        /// <summary>
        /// The set is replaced whole under gate and never changed in place, so a reader holding
        /// gate always sees one complete list.
        /// </summary>
        static HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void SetNames(IEnumerable<string> list)
        {
            // A null list clears the names, so no tool counts as ours.
            lock (gate) names = new HashSet<string>(list ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>Name of the tool running right now, or null.</summary>
        static volatile string running;
        /// <summary>
        /// Keeps a second Install from attaching the lock handler twice.
        /// </summary>
        static bool installed;
        static readonly HashSet<Document> watched = new HashSet<Document>();

        /// <summary>Fired with (tool, blocked command) on every veto. Exceptions from handlers are ignored.</summary>
        public static event Action<string, string> OnVeto;

        /// <summary>Names of the commands vetoed while a tool was running.</summary>
        public static readonly List<string> Vetoed = new List<string>();

        public static void Install()
        {
            if (installed) return;
            installed = true;
            var dm = AcApp.DocumentManager;
            dm.DocumentLockModeChanged += OnLock;
            dm.DocumentCreated += (s, e) => Watch(e.Document);
            dm.DocumentToBeDestroyed += (s, e) => { lock (gate) watched.Remove(e.Document); };
            foreach (Document d in dm) Watch(d);
        }

        static void Watch(Document d)
        {
            if (d == null) return;
            // Attaches the Lisp handlers once per document, even when a document is seen both by
            // the enumeration and by DocumentCreated.
            lock (gate) { if (!watched.Add(d)) return; }
            // Only a call to one of our own tools counts.
            d.LispWillStart += (s, e) =>
            {
                // "(C:MyTool)" gives "MyTool". "(c:mytool )" matches too, but "(C:MyTool 1)" and
                // "(setq a 1)" do not.
                var m = Call.Match(e.FirstLine ?? "");
                bool ours;
                lock (gate) ours = m.Success && names.Contains(m.Groups[1].Value);
                // Stored in upper case for the log and the veto event.
                if (ours) running = m.Groups[1].Value.ToUpperInvariant();
            };
            // Any Lisp end or cancel clears the running tool, even when the call was not ours.
            d.LispEnded += (s, e) => running = null;
            d.LispCancelled += (s, e) => running = null;
        }

        static void OnLock(object sender, DocumentLockModeChangedEventArgs e)
        {
            string tool = running;
            if (tool == null) return;

            // A leading '#' is stripped before the blocked-list check, while prefixes such as '_'
            // are kept for it.
            string cmd = (e.GlobalCommandName ?? "").Trim().TrimStart('#');
            if (cmd.Length == 0 || !Lisp.BlockedInTool(cmd)) return;

            try
            {
                // If Veto throws, the command is not recorded and no event is fired.
                e.Veto();
            }
            catch (Exception ex)
            {
                Log.Write("tools: veto failed " + ex.Message);
                return;
            }

            // "_.-erase" becomes "ERASE".
            string name = cmd.TrimStart('_', '.', '-', '\'', '+').ToUpperInvariant();
            // Vetoed is locked on itself, not on gate, so readers must lock Vetoed too.
            lock (Vetoed) Vetoed.Add(name);
            Log.Write("tools: " + name + " vetoed inside " + tool);
            // Handler exceptions are swallowed so they cannot undo a veto already made.
            try { OnVeto?.Invoke(tool, name); } catch { }
        }

        static readonly Regex Call = new Regex(@"^\s*\(\s*C:([A-Za-z0-9_-]+)\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

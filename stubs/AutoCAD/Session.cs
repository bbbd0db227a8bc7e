// Stands in for AutoCAD itself, the part no API exposes: opening drawings, the commands loaded
// applications define, the command line that runs what is typed or sent, AutoLISP's load and
// (C:NAME) calls, and the system variables. What a host program (Host/) drives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace AutoCAD.StandIn
{
    /// <summary>The running AutoCAD: its drawings, commands and command lines.</summary>
    public static class Session
    {
        static readonly Dictionary<string, (CommandFlags Flags, Action Run)> commands =
            new Dictionary<string, (CommandFlags, Action)>(StringComparer.OrdinalIgnoreCase);
        static int untitled;
        static Dictionary<string, string> aliases;

        /// <summary>AutoCAD's support folder here: acad.pgp and acadiso.lin, beside this stand-in's DLL.</summary>
        public static string SupportDir => Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "Support");

        /// <summary>Set once nothing more will be typed: a prompt still waiting is then cancelled.</summary>
        public static bool EndOfInput { get; set; }

        /// <summary>A loaded application's command, by its global name.</summary>
        public static void AddCommand(string globalName, CommandFlags flags, Action run) => commands[globalName] = (flags, run);

        /// <summary>Opens a drawing, read from a .dxf, or a new empty one (metric, millimetres); it becomes the active one.</summary>
        public static Document Open(string dxfFile)
        {
            var db = new Database(dxfFile == null, false);
            string name;
            if (dxfFile != null)
            {
                name = Path.GetFullPath(dxfFile);
                db.DxfIn(name, null);
            }
            else
            {
                name = "Drawing" + ++untitled + ".dwg";
                db.Insunits = UnitsValue.Millimeters;
                db.Measurement = MeasurementValue.Metric;
            }
            var doc = new Document(db, name);
            // The first view shows the whole drawing.
            if (db.Extmin.X <= db.Extmax.X)
            {
                var v = doc.Editor.GetCurrentView();
                v.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d((db.Extmin.X + db.Extmax.X) / 2, (db.Extmin.Y + db.Extmax.Y) / 2);
                double w = Math.Max(db.Extmax.X - db.Extmin.X, 1e-6), h = Math.Max(db.Extmax.Y - db.Extmin.Y, 1e-6);
                v.Height = Math.Max(h, w * v.Height / v.Width);
                v.Width = v.Height * 16 / 9;
                doc.Editor.SetCurrentView(v);
            }
            AcApp.DocumentManager.Opened(doc);
            return doc;
        }

        public static void Close(Document doc) => AcApp.DocumentManager.Closing(doc);

        /// <summary>A line typed at the active drawing's command line.</summary>
        public static void Type(string line) => AcApp.DocumentManager.MdiActiveDocument?.CommandLine.Add(line + "\n", true);

        /// <summary>A command or AutoLISP call is running in some drawing.</summary>
        public static bool Busy => AcApp.DocumentManager.documents.Any(d => d.CommandLine.Busy);

        /// <summary>Typed or sent text is waiting to run.</summary>
        public static bool Pending => AcApp.DocumentManager.documents.Any(d => d.CommandLine.HasInput);

        /// <summary>Between commands: runs what waits at each command line, then raises Application.Idle.</summary>
        public static void Idle()
        {
            if (Busy) return;
            foreach (var doc in AcApp.DocumentManager.documents.ToList())
                if (doc.CommandLine.HasInput) doc.CommandLine.Run();
            AcApp.OnIdle();
        }

        /// <summary>AutoCAD's window is up: the ribbon exists now, and ItemInitialized says so.</summary>
        public static void ShowRibbon()
        {
            if (ComponentManager.Ribbon != null) return;
            ComponentManager.Ribbon = new RibbonControl();
            ComponentManager.OnItemInitialized();
        }

        internal static bool Command(string name, out (CommandFlags Flags, Action Run) command) => commands.TryGetValue(name, out command);

        internal static CommandTypeFlags Kind(string name)
        {
            name = CommandLine.Bare(name ?? "");
            var kind = CommandTypeFlags.NoneCmd;
            if (commands.ContainsKey(name)) kind |= CommandTypeFlags.ARXCmd;
            if (BuiltIn.Contains(name.ToUpperInvariant())) kind |= CommandTypeFlags.CoreCmd;
            if (AcApp.DocumentManager.documents.Any(d => d.CommandLine.Defines(name))) kind |= CommandTypeFlags.LispCmd;
            return kind;
        }

        /// <summary>AutoCAD's own command a name stands for, itself or through an acad.pgp alias; null for none.</summary>
        internal static string AutoCadCommand(string name)
        {
            name = name.ToUpperInvariant();
            if (BuiltIn.Contains(name)) return name;
            if (aliases == null)
            {
                // "L,  *LINE": the alias, a comma, a star and the command. Other lines are comments or programs.
                aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string pgp = Path.Combine(SupportDir, "acad.pgp");
                if (File.Exists(pgp))
                    foreach (Match m in Regex.Matches(File.ReadAllText(pgp), @"^\s*([^;,\s]+)\s*,\s*\*(\S+)", RegexOptions.Multiline))
                        aliases[m.Groups[1].Value] = m.Groups[2].Value.ToUpperInvariant();
            }
            return aliases.TryGetValue(name, out var full) && BuiltIn.Contains(full) ? full : null;
        }

        /// <summary>AutoCAD's own commands: known by name, announced when typed, not carried out here.</summary>
        static readonly HashSet<string> BuiltIn = new HashSet<string>((
            "3DORBIT ALIGN APPLOAD ARC AREA ARRAY ATTDEF ATTEDIT AUDIT BHATCH BLOCK -BLOCK BOUNDARY BREAK CHAMFER "
            + "CHANGE CHPROP CIRCLE CLOSE COLOR COPY COPYCLIP CUTCLIP DDEDIT DIMALIGNED DIMANGULAR DIMLINEAR DIMRADIUS "
            + "DIST DIVIDE DONUT DRAWORDER DTEXT ELLIPSE ERASE EXPLODE EXPORT EXTEND FILLET HATCH -HATCH HATCHEDIT ID "
            + "IMAGE INSERT -INSERT JOIN LAYER -LAYER LAYOUT LEADER LENGTHEN LIMITS LINE LINETYPE -LINETYPE LIST "
            + "LTSCALE MATCHPROP MEASURE MIRROR MLEADER MOVE MTEXT -MTEXT NETLOAD NEW OFFSET OPEN OSNAP PAN PASTECLIP "
            + "PEDIT PLINE PLOT POINT POLYGON PROPERTIES PURGE -PURGE QSAVE QUIT RECTANG REDO REDRAW REGEN REGION "
            + "RENAME ROTATE SAVE SAVEAS SCALE SELECT SETVAR SHELL SPLINE STRETCH STYLE -STYLE TABLE TEXT TRIM U "
            + "UNDO UNITS -UNITS VIEW WBLOCK XLINE XREF ZOOM").Split(' '));
    }

    /// <summary>
    /// One drawing's command line. A word is a command: a loaded application's, an AutoLISP
    /// one, or AutoCAD's own (announced through the command events, changing nothing); a
    /// parenthesis starts an AutoLISP expression, of which only (load "file"), (C:NAME) and
    /// (setq C:NAME nil) do anything. The rest of a line answers the command's prompts.
    /// </summary>
    sealed class CommandLine
    {
        readonly Document doc;
        readonly StringBuilder pending = new StringBuilder();
        readonly List<string> running = new List<string>();
        readonly Dictionary<string, string> defuns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool inLisp, lineEnded;

        public CommandLine(Document doc) { this.doc = doc; }

        public IEnumerable<string> Running => running;
        public bool Busy => running.Count > 0 || inLisp;
        public bool HasInput => pending.Length > 0;
        public bool Defines(string name) => defuns.ContainsKey(name);

        public void Add(string text, bool echo) => pending.Append(text);

        /// <summary>"_.-LAYER" is -LAYER: the global-name, built-in and transparent marks go.</summary>
        internal static string Bare(string token) => token.TrimStart('_', '.', '\'');

        /// <summary>Runs what is waiting, command by command, then AutoCAD is quiet again.</summary>
        public void Run()
        {
            while (!Busy && NextToken() is string token) Execute(token);
            doc.Editor.OnQuiescent(true);
        }

        string NextToken()
        {
            int i = 0;
            while (i < pending.Length && char.IsWhiteSpace(pending[i])) i++;
            pending.Remove(0, i);
            if (pending.Length == 0) return null;
            string token;
            if (pending[0] == '\u0003') token = "\u0003";
            else if (pending[0] == '(')
            {
                // An expression still open waits for the rest of it.
                token = Balanced(pending.ToString(), 0);
                if (token == null) return Session.EndOfInput ? Drop() : null;
            }
            else token = new string(pending.ToString().TakeWhile(c => !char.IsWhiteSpace(c) && c != '\u0003').ToArray());
            pending.Remove(0, token.Length);
            // The space or Enter that ended a command name is spent with it.
            lineEnded = token[0] != '(' && pending.Length > 0 && pending[0] == '\n';
            if (token[0] != '(' && pending.Length > 0 && (pending[0] == ' ' || pending[0] == '\n')) pending.Remove(0, 1);
            return token;
        }

        string Drop()
        {
            pending.Clear();
            return null;
        }

        void RestOfLine()
        {
            if (lineEnded) return;
            var s = pending.ToString();
            int end = s.IndexOf('\n');
            pending.Remove(0, end < 0 ? s.Length : end + 1);
        }

        /// <summary>
        /// The answer to a prompt: the next word typed, "" for Enter (or a space), null for a
        /// cancel. It waits for the person, the window's messages still handled meanwhile.
        /// </summary>
        public string Answer()
        {
            while (true)
            {
                if (pending.Length > 0)
                {
                    char c = pending[0];
                    if (c == '\u0003') { pending.Remove(0, 1); return null; }
                    if (c == '\r') { pending.Remove(0, 1); continue; }
                    if (c == '\n' || c == ' ') { pending.Remove(0, 1); return ""; }
                    var word = new string(pending.ToString().TakeWhile(x => !char.IsWhiteSpace(x) && x != '\u0003').ToArray());
                    pending.Remove(0, word.Length);
                    if (pending.Length > 0 && (pending[0] == ' ' || pending[0] == '\n')) pending.Remove(0, 1);
                    return word;
                }
                if (Session.EndOfInput) return null;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        void Execute(string token)
        {
            if (token == "\u0003") { doc.Editor.WriteMessage("*Cancel*\n"); return; }
            doc.Editor.WriteMessage("Command: " + token + "\n");
            if (token[0] == '(') { Lisp(token); return; }
            string name = Bare(token).ToUpperInvariant();
            if (Session.Command(name, out var command)) Command(name, (command.Flags & CommandFlags.Session) != 0, command.Run);
            else if (defuns.ContainsKey(name)) Lisp("(C:" + name + ")");
            else if (Session.AutoCadCommand(name) is string builtIn)
            {
                Command(builtIn, false, null);
                // AutoCAD's own command would take the rest of the line as its answers.
                RestOfLine();
            }
            else
            {
                doc.Editor.WriteMessage("Unknown command \"" + name + "\".  Press F1 for help.\n");
                RestOfLine();
            }
        }

        /// <summary>
        /// Runs one command: CommandWillStart, the document locked for it (unless it is a
        /// Session command) where a veto cancels it, the work, CommandEnded or CommandFailed.
        /// </summary>
        bool Command(string name, bool session, Action body)
        {
            running.Add(name);
            doc.Editor.OnQuiescent(false);
            doc.OnCommandWillStart(name);
            DocumentLock gate = null;
            try
            {
                if (!session)
                {
                    try { gate = doc.LockDocument(DocumentLockMode.Write, name, name, false); }
                    catch (Exception)
                    {
                        doc.Editor.WriteMessage("*Cancel*\n");
                        doc.OnCommandCancelled(name);
                        return false;
                    }
                }
                try
                {
                    body?.Invoke();
                    doc.OnCommandEnded(name);
                    return true;
                }
                catch (System.Exception)
                {
                    doc.OnCommandFailed(name);
                    return false;
                }
            }
            finally
            {
                running.Remove(name);
                gate?.Dispose();
            }
        }

        void Lisp(string expression)
        {
            inLisp = true;
            bool ok = true;
            doc.OnLispWillStart(expression.Split('\n')[0]);
            try
            {
                var load = Regex.Match(expression, @"^\(\s*load\s+""((?:[^""\\]|\\.)*)""", RegexOptions.IgnoreCase);
                var call = Regex.Match(expression, @"^\(\s*c:([^\s()""]+)\s*\)$", RegexOptions.IgnoreCase);
                var clear = Regex.Match(expression, @"^\(\s*setq\s+c:([^\s()""]+)\s+nil\s*\)$", RegexOptions.IgnoreCase);
                if (load.Success) ok = Load(Regex.Replace(load.Groups[1].Value, @"\\(.)", "$1"));
                else if (call.Success) ok = Call(call.Groups[1].Value);
                else if (clear.Success) defuns.Remove(clear.Groups[1].Value);
                // Any other expression is announced and not evaluated: there is no AutoLISP here.
            }
            finally { inLisp = false; }
            if (ok) doc.OnLispEnded();
            else doc.OnLispCancelled();
        }

        /// <summary>(load "file"): the file's (defun c:NAME …) become commands of this drawing.</summary>
        bool Load(string file)
        {
            if (!File.Exists(file))
            {
                doc.Editor.WriteMessage("; error: LOAD failed: \"" + file + "\"\n");
                return false;
            }
            string text = File.ReadAllText(file), last = null;
            foreach (Match m in Regex.Matches(text, @"\(\s*defun\s+c:([^\s()""]+)", RegexOptions.IgnoreCase))
                if (Balanced(text, m.Index) is string body) defuns[last = m.Groups[1].Value] = body;
            if (last != null) doc.Editor.WriteMessage("C:" + last.ToUpperInvariant() + "\n");
            return true;
        }

        /// <summary>
        /// (C:NAME): the commands its body hands to (command "NAME" …) run in turn, each as
        /// typed; a text after an empty one (Enter, which ends the command before) starts the next
        /// command. An unknown or vetoed one ends the call as cancelled.
        /// </summary>
        bool Call(string name)
        {
            if (!defuns.TryGetValue(name, out var body))
            {
                doc.Editor.WriteMessage("; error: no function definition: C:" + name.ToUpperInvariant() + "\n");
                return false;
            }
            var starts = new List<string>();
            foreach (Match m in Regex.Matches(body, @"\(\s*(?:command|command-s|vl-cmdf)\s+""", RegexOptions.IgnoreCase))
            {
                var texts = Regex.Matches(Balanced(body, m.Index) ?? "", @"""((?:[^""\\]|\\.)*)""").Cast<Match>().Select(t => t.Groups[1].Value).ToList();
                starts.AddRange(texts.Where((t, i) => t.Length > 0 && (i == 0 || texts[i - 1].Length == 0)));
            }
            foreach (string text in starts)
            {
                string command = Bare(text).ToUpperInvariant();
                bool ran;
                if (Session.Command(command, out var c)) ran = Command(command, (c.Flags & CommandFlags.Session) != 0, c.Run);
                else if (Session.AutoCadCommand(command) is string builtIn) ran = Command(builtIn, false, null);
                else
                {
                    doc.Editor.WriteMessage("Unknown command \"" + command + "\".\n");
                    ran = false;
                }
                if (!ran) return false;
            }
            return true;
        }

        /// <summary>The parenthesised expression starting at start, strings and comments skipped; null while still open.</summary>
        static string Balanced(string text, int start)
        {
            int depth = 0;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    for (i++; i < text.Length && text[i] != '"'; i++) if (text[i] == '\\') i++;
                }
                else if (c == ';') { while (i < text.Length && text[i] != '\n') i++; }
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return text.Substring(start, i - start + 1);
            }
            return null;
        }
    }

    /// <summary>The system variables the plug-in reads and sets; the drawing's ones live in its database.</summary>
    static class SystemVariables
    {
        static readonly Dictionary<string, object> Stored = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0,
            ["DYNMODE"] = (short)3,
            ["OSNAPCOORD"] = (short)2,
            ["CMDECHO"] = (short)1,
            ["FILEDIA"] = (short)1,
            ["WSCURRENT"] = "Drafting & Annotation",
        };

        static Document Doc => AcApp.DocumentManager.MdiActiveDocument ?? throw new Exception(ErrorStatus.NoDatabase);

        public static object Get(string name)
        {
            switch (name.ToUpperInvariant())
            {
                // The commands running now, the innermost last, joined by apostrophes.
                case "CMDNAMES": return string.Join("'", AcApp.DocumentManager.MdiActiveDocument?.CommandLine.Running ?? new string[0]);
                case "CLAYER": return ((LayerTableRecord)Doc.Database.Clayer.Object).Name;
                case "INSUNITS": return (short)Doc.Database.Insunits;
                case "MEASUREMENT": return (short)Doc.Database.Measurement;
                case "TILEMODE": return (short)(Doc.Database.TileMode ? 1 : 0);
                case "DWGNAME": return Path.GetFileName(Doc.Name);
                case "DWGPREFIX": return (Path.GetDirectoryName(Path.GetFullPath(Doc.Name)) ?? "") + Path.DirectorySeparatorChar;
                case "EXTMIN": return Doc.Database.Extmin;
                case "EXTMAX": return Doc.Database.Extmax;
                case "ACADPREFIX": return Session.SupportDir + ";";
            }
            return Stored.TryGetValue(name, out var value) ? value : throw new Exception(ErrorStatus.InvalidInput);
        }

        public static void Set(string name, object value)
        {
            var db = Doc.Database;
            try
            {
                switch (name.ToUpperInvariant())
                {
                    case "CLAYER":
                        var layer = db.Record(db.LayerTableId, value as string ?? "");
                        db.Clayer = layer.IsNull ? throw new Exception(ErrorStatus.InvalidInput) : layer;
                        return;
                    case "INSUNITS": db.Insunits = (UnitsValue)Convert.ToInt16(value); return;
                    case "MEASUREMENT": db.Measurement = (MeasurementValue)Convert.ToInt16(value); return;
                    case "TILEMODE": db.TileMode = Convert.ToInt16(value) != 0; return;
                }
                // Read-only and unknown variables refuse; a value is kept in the variable's own type.
                if (!Stored.TryGetValue(name, out var old)) throw new Exception(ErrorStatus.InvalidInput);
                Stored[name] = Convert.ChangeType(value, old.GetType());
            }
            catch (System.Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new Exception(ErrorStatus.InvalidInput);
            }
        }
    }
}

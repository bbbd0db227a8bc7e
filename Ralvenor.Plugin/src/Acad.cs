using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Ralvenor.Core;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// The only code allowed to touch AutoCAD.
    ///
    /// AutoCAD is not thread safe: every call into it must run on its own main
    /// thread. A WinForms control created on that thread gives us a handle and
    /// InvokeRequired, which is all the plumbing a command needs.
    /// </summary>
    static partial class Acad
    {
        static System.Windows.Forms.Control invoker;
        /// <summary>
        /// Three minutes, for work on another drawing file; the default for other calls is 30 s.
        /// </summary>
        const int OtherFileMs = 180000;
        /// <summary>
        /// Whether the person named or attached this drawing: any other path is refused.
        /// </summary>
        public static Func<string, bool> PathAllowed;
        /// <summary>
        /// What to do when the ai proposes a command: show it to the person for approval.
        /// (command name, appload text, why).
        /// </summary>
        public static Action<string, string, string> ShowProposal;
        /// <summary>
        /// What to do when a proposal is refused: tell the person why, in the palette.
        /// (name, reason).
        /// </summary>
        public static Action<string, string> ShowRefusal;
        /// <summary>
        /// Ask the person before running a risky AutoLISP line.
        /// </summary>
        public static Func<string, bool> Confirm;

        public static void Init()
        {
            invoker = new System.Windows.Forms.Control();
            // Reading Handle forces the window to be created on this thread. Without a handle,
            // InvokeRequired reports false and BeginInvoke fails, so Init must run on AutoCAD's
            // main thread before any tool call.
            IntPtr _ = invoker.Handle;
            // Everything a watch knows is per drawing, and a watch holds locks
            // by definition: forget it when the drawing goes away.
            Application.DocumentManager.DocumentToBeDestroyed += (s, e) => Watches.Remove(e.Document);
        }

        public static T Main<T>(Func<T> f, int timeoutMs = 30000)
        {
            // Already on AutoCAD's thread: call directly. Posting with BeginInvoke and then
            // waiting here would block the very thread that has to run it.
            if (!invoker.InvokeRequired) return f();

            T result = default;
            Exception error = null;
            var done = new ManualResetEventSlim();
            invoker.BeginInvoke(new Action(() =>
            {
                try { result = f(); }
                catch (System.Exception e) { error = e; }
                finally { done.Set(); }
            }));
            // On timeout the posted delegate is still queued and may run later. Its result and
            // error are then dropped.
            if (!done.Wait(timeoutMs))
                throw new ToolFailed("AutoCAD did not answer in time (a dialog may be open, or " +
                                     "a long command is running).");
            // A ToolFailed keeps its message for the ai. Any other exception is reduced to its
            // type name and message.
            if (error is ToolFailed) throw error;
            if (error != null) throw new ToolFailed(error.GetType().Name + ": " + error.Message);
            return result;
        }

        /// <summary>The drawing the person is working in.</summary>
        public static Document Doc()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // MdiActiveDocument is null when no drawing is open.
            if (doc == null) throw new ToolFailed("No drawing is open in AutoCAD.");
            return doc;
        }

        /// <summary>What the palette can ask AutoCAD. Everything runs on AutoCAD's thread.</summary>
        public static object Tool(string tool, Dictionary<string, object> args)
        {
            switch (tool)
            {
                case "command_line":
                    // Missing text becomes "" and still goes through the guard.
                    return CommandLine(Json.Str(args, "text") ?? "");
                case "cancel":
                    // Cancel twice: a command's own prompt has to see one, and so
                    // does a LISP that is waiting.
                    Main(() => { Doc().SendStringToExecute("\u0003\u0003", true, false, true); return 0; });
                    // This pause is outside Main, so AutoCAD's thread can handle the cancel before
                    // CMDNAMES is read.
                    Thread.Sleep(400);
                    // After the cancel, the reply says whether any command is still running.
                    return Main(() => Json.Obj("active_command", ActiveCommand()));
                case "inspect_drawing":
                    return Main(() => Read(Inspect));
                case "query_entities":
                    return Main(() => Read((doc, tr) => Query(doc, tr, args)));
                case "get_selection":
                    return Main(() => Read((doc, tr) =>
                    {
                        var sel = Watch(doc).Selection;
                        return Json.Obj(
                            "count", (double)sel.Length,
                            "entities", sel.Take(50).Select(id => (object)Describe(tr, id, false)).Where(x => x != null).ToList());
                    }));
                case "set_selection":
                    return Main(() => Read((doc, tr) =>
                    {
                        var ids = Ids(doc.Database, Json.Arr(args, "handles"));
                        doc.Editor.SetImpliedSelection(ids);
                        // The watch is set directly, so get_selection and Context see the new set
                        // without waiting on ImpliedSelectionChanged.
                        lock (Watch(doc).Gate) Watch(doc).Selection = ids;
                        return Json.Obj("selected", (double)ids.Length);
                    }));
                case "entity_by_handle":
                    return Main(() => Read((doc, tr) =>
                    {
                        var ids = Ids(doc.Database, new List<object> { Json.Str(args, "handle") });
                        return Describe(tr, ids[0], true)
                               ?? throw new ToolFailed("Not an object in this drawing: " + Json.Str(args, "handle"));
                    }));
                case "other_file_inspect":
                {
                    // Path checks and file reads in Source happen before Main, off AutoCAD's
                    // thread.
                    var f = Source(args);
                    return Main(() => OtherFileCore.Inspect(f), OtherFileMs);
                }
                case "import_blocks":
                {
                    var f = Source(args);
                    var names = Strings(args, "names");
                    if (names.Count == 0)
                        throw new ToolFailed("names: which blocks to copy (other_file_inspect lists them).");
                    // Only the exact string "replace" sets replace. Anything else, or nothing,
                    // passes false.
                    bool replace = Json.Str(args, "duplicates") == "replace";
                    // RALVENOR_ prefix: see CommandWillStart.
                    return Main(() => Write("RALVENOR_IMPORT_BLOCKS", db => OtherFileCore.ImportBlocks(db, f, names, replace)), OtherFileMs);
                }
                case "import_entities":
                {
                    var f = Source(args);
                    int limit = (int)(Json.Num(args, "limit") ?? 0);
                    var layers = Strings(args, "layers");
                    var types = Strings(args, "types");
                    var handles = Strings(args, "handles");
                    if (layers.Count == 0 && types.Count == 0 && handles.Count == 0)
                        throw new ToolFailed("Say which objects: layers, types or handles.");
                    // Objects go into the current space, model or the active layout.
                    return Main(() => Write("RALVENOR_IMPORT_OBJECTS", db => OtherFileCore.ImportEntities(db, db.CurrentSpaceId, f, layers, types, handles, limit)), OtherFileMs);
                }
                case "propose_command":
                    return Propose(args);
                case "my_commands":
                    return Json.Obj(
                        "commands", MyTools.List().Select(t => (object)Json.Obj(
                            "name", t.Name,
                            "explanation", t.Explanation,
                            "loads", t.Intact,
                            "problem", t.Problem)).ToList());
            }
            throw new ToolFailed("unknown tool " + tool);
        }

        /// <summary>
        /// Non-string and blank items are dropped and the list is capped at 1000. A missing key
        /// gives an empty list.
        /// </summary>
        static List<string> Strings(Dictionary<string, object> a, string key) =>
            (Json.Arr(a, key) ?? new List<object>()).OfType<string>().Where(s => s.Trim().Length > 0)
            .Take(1000).ToList();

        /// <summary>
        /// The drawing the ai is allowed to read: one the person named or attached.
        /// Normalized, allowed, and checked again for files the attach dialog did
        /// not already vet.
        /// </summary>
        static string Source(Dictionary<string, object> args)
        {
            string file = OtherFile.Normalize(Json.Str(args, "path"), out string why);
            if (file == null) throw new ToolFailed(why);
            // With no PathAllowed set, every path is refused.
            if (PathAllowed == null || !PathAllowed(file))
            {
                Log.Write("ai: other file refused (not named by the person)");
                throw new ToolFailed("Only a drawing the person named in this conversation (its full path) "
                    + "or attached with the palette's file button can be read. Ask the person for it.");
            }
            why = OtherFile.CheckFile(file); // the attach dialog also checks before the ai hears it
            if (why != null) throw new ToolFailed(why);
            // Only the extension and size are logged, not the path. >> 10 divides by 1024, so
            // 2,500,000 bytes logs as 2441 KB.
            Log.Write("ai: other file " + Path.GetExtension(file) + " " + (new FileInfo(file).Length >> 10) + " KB");
            return file;
        }

        /// <summary>
        /// Edit the drawing the way AutoCAD itself does: as one undoable step,
        /// refusing to butt into a command the person is running.
        /// </summary>
        static T Write<T>(string undoName, Func<Database, T> f)
        {
            var doc = Doc();
            // CMDNAMES is non-empty while any command runs. A write lock taken then would cut into
            // it.
            if (ActiveCommand().Length > 0)
                throw new ToolFailed("AutoCAD is busy with " + ActiveCommand() + ": finish it or call cancel.");

            // The name passed here groups the whole edit under one undo step. The last argument is
            // false, so a failed lock throws rather than asking the person.
            using (doc.LockDocument(DocumentLockMode.Write, undoName, undoName, false))
            {
                T result = f(doc.Database);
                doc.Editor.Regen();
                return result;
            }
        }

        /// <summary>
        /// The ai wrote AppLoad text that still wants a person. Check it, then put
        /// it to them with a save button — it is never saved or run from here.
        /// </summary>
        static object Propose(Dictionary<string, object> args)
        {
            string name = (Json.Str(args, "name") ?? "").Trim();
            // "C:FOO" and "FOO" name the same command; the bare name is checked and shown.
            if (name.StartsWith("c:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(2);

            string lisp = Json.Str(args, "lisp") ?? "";
            string why = (Json.Str(args, "explanation") ?? "").Trim();

            // Before anything else: a proposal that cannot run must never look
            // as if saving it were the next step. The refusal goes to the person too.
            string problem = Lisp.Check(name, lisp);
            // AcadHas is asked only after Lisp.Check passes. It goes through Main because Propose
            // runs outside it.
            if (problem == null && Main(() => MyTools.AcadHas(name))) // not our own tools: AutoCAD's
                problem = name.ToUpperInvariant() + " is already a command in this AutoCAD: choose another name";
            if (problem != null)
            {
                Log.Write("ai: command proposal refused (" + problem + ")");
                ShowRefusal?.Invoke(name, problem);
                throw new ToolFailed("Refused, not shown to the person as something to save: " + problem + ".");
            }
            // Refusals above are logged and shown even when this check would fail.
            if (ShowProposal == null) throw new ToolFailed("The palette is not open.");

            // The file will be overwritten: the ai says which command it replaces.
            bool existing = MyTools.List().Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            ShowProposal(name.ToUpperInvariant(), lisp, why);
            Log.Write("ai: command proposed " + name.ToUpperInvariant());
            return Json.Obj(
                "shown", true,
                "saved", false,
                "replaces_existing", existing,
                "note", "Nothing is saved or run until the person clicks שמור כפקודה in the palette. " +
                        "Tell them briefly what it does and to click it.");
        }

        static string ActiveCommand() =>
            (Application.GetSystemVariable("CMDNAMES") as string ?? "").Trim();

        /// <summary>Send AutoCAD a command line and report what it was, as the person saw it.</summary>
        static object CommandLine(string text)
        {
            // The same one judgement as the tools (Ralvenor.Core.CommandGuard):
            // anything that sends a line to AutoCAD, this one above all, is checked the same way.
            var verdict = CommandGuard.Check(text, out string why);
            // Confirm becomes Ok only when Confirm exists and returns true. With no
            // Confirm, the line is refused.
            if (verdict == Verdict.Confirm && Confirm != null && Confirm(text))
                verdict = Verdict.Ok;
            if (verdict != Verdict.Ok)
            {
                Log.Write("ai: command_line refused (" + why + ")");
                throw new ToolFailed(verdict == Verdict.Confirm
                    ? "The person did not approve this AutoLISP. Use plain AutoCAD commands."
                    : why);
            }
            var watch = Main(() =>
            {
                var doc = Doc();
                var w = Watch(doc);
                // Begin runs before the line is sent, on the same thread, so no event from the new
                // command can come before it.
                w.Begin();
                // Trailing line breaks are cut and exactly one added. An extra newline would act
                // as Enter and repeat the last command.
                doc.SendStringToExecute(text.TrimEnd('\r', '\n') + "\n", true, false, true);
                return w;
            });
            Log.Write("ai: command_line (" + text.Split(' ')[0].ToUpperInvariant() + ")");

            // Until the command has finished and the person can type again.
            // A prompt to wait for is left alone; an ended command is not.
            int started = Environment.TickCount;
            bool ended;
            while (true)
            {
                Thread.Sleep(100);
                int elapsed = Environment.TickCount - started;
                // LastActivity is a long written on AutoCAD's thread, so Interlocked.Read gives an
                // untorn value. It must hold an Environment.TickCount reading for this int
                // difference to be milliseconds.
                int idle = Environment.TickCount - (int)Interlocked.Read(ref watch.LastActivity);
                // The wait ends in one of two ways. AutoCAD turns quiescent after 250 ms, which
                // gives the line time to start. Or, past 1.5 s, nothing has happened for 1.2 s,
                // meaning a command sits at a prompt. Example: a command that prompts at 300 ms
                // and then waits ends the loop at about 1600 ms. The hard cap is 60 s.
                ended = (watch.Quiet && elapsed > 250) || (elapsed > 1500 && idle > 1200);
                if (ended || elapsed > 60000) break;
            }

            return Main(() => Read((doc, tr) =>
            {
                lock (watch.Gate)
                {
                    // Added objects that were erased again are not new work.
                    var added = watch.Added.Where(id => !id.IsErased).Distinct().ToList();
                    var result = Json.Obj(
                        "active_command", ActiveCommand(),
                        "commands", watch.Started.Cast<object>().ToList(),
                        "added_count", (double)added.Count,
                        "added", added.Take(50).Select(id => (object)id.Handle.ToString()).ToList(),
                        "erased_count", (double)watch.Erased.Count(id => !watch.Added.Contains(id)),
                        "changed_count", (double)watch.Modified.Count(id =>
                            !watch.Added.Contains(id) && !watch.Erased.Contains(id)));

                    // A command still running is waiting at a prompt: say which.
                    if ((string)result["active_command"] != "")
                        result["prompt"] = watch.Prompt;
                    if (watch.Cancelled) result["cancelled"] = true;
                    if (watch.Failed) result["failed"] = true;
                    return result;
                }
            }));
        }

        /// <summary>A read-only pass over the drawing, as one consistent snapshot.</summary>
        static T Read<T>(Func<Document, Transaction, T> f)
        {
            var doc = Doc();
            DocumentLock gate;
            // LockDocument fails while a command holds the drawing, and that is reported as busy.
            try { gate = doc.LockDocument(); }
            catch (System.Exception) { throw new ToolFailed("AutoCAD is busy with " + ActiveCommand() + ": finish it or call cancel."); }
            using (gate)
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                T result = f(doc, tr);
                tr.Commit();
                return result;
            }
        }

        /// <summary>Handles → object ids of this drawing. Erased or alien handles are mistakes.</summary>
        static ObjectId[] Ids(Database db, List<object> handles)
        {
            var ids = new List<ObjectId>();
            foreach (var h in handles ?? new List<object>())
            {
                if (!(h is string s)
                    || !long.TryParse(s, NumberStyles.HexNumber,
                         CultureInfo.InvariantCulture, out long n))
                    throw new ToolFailed("Not a handle: " + Json.Write(h));
                try { ids.Add(db.GetObjectId(false, new Handle(n), 0)); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { throw new ToolFailed("No object with handle " + s); }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Three decimals keep replies short: 12.34567 becomes 12.346. P drops Z.
        /// </summary>
        static double R(double v) => Math.Round(v, 3);
        static List<object> P(Point3d p) => new List<object> { R(p.X), R(p.Y) };
        static List<object> P(Point2d p) => new List<object> { R(p.X), R(p.Y) };
        /// <summary>
        /// π/2 radians gives 90.
        /// </summary>
        static double Deg(double rad) => R(rad * 180 / Math.PI);

        static string Units(UnitsValue u)
        {
            switch (u)
            {
                case UnitsValue.Millimeters: return "mm";
                case UnitsValue.Centimeters: return "cm";
                case UnitsValue.Meters: return "m";
                case UnitsValue.Inches: return "inches";
                case UnitsValue.Feet: return "feet";
                // Any other unit is reported as unitless.
                default: return "unitless";
            }
        }

        static IEnumerable<Entity> Space(Document doc, Transaction tr)
        {
            var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e) yield return e;
        }

        /// <summary>
        /// Objects of the current space, matching what the person asked for. Cheap
        /// filters first (type, layer, handle), geometry last, and only the requested
        /// page is described: a drawing can hold hundreds of thousands of objects.
        /// </summary>
        static object Query(Document doc, Transaction tr, Dictionary<string, object> a)
        {
            string type = Json.Str(a, "type")?.ToUpperInvariant();
            string layer = Json.Str(a, "layer");
            // Upper-cased to match Handle.ToString(). A non-string item becomes "" and matches
            // nothing, and an empty list matches no object.
            var handles = Json.Arr(a, "handles")?.Select(h => (h as string ?? "").ToUpperInvariant()).ToList();
            var window = Json.Arr(a, "window");
            double[] box = null;
            if (window != null && window.Count == 2 && Json.Arr(window[0]) != null)
            {
                var p1 = window[0] as List<object>; var p2 = window[1] as List<object>;
                if (p1?.Count >= 2 && p2?.Count >= 2
                    && p1.Concat(p2).All(x => x is double))
                {
                    double ax = (double)p1[0], ay = (double)p1[1], bx = (double)p2[0], by = (double)p2[1];
                    // Corners can come in any order: (10,5) and (0,20) give [0,5,10,20]. A
                    // malformed window leaves box null and filters nothing.
                    box = new[] { Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by) };
                }
            }
            int offset = (int)Math.Max(0, Json.Num(a, "offset") ?? 0);
            // offset is at least 0. limit runs from 1 to 1000 and defaults to 200.
            int limit = (int)Math.Min(1000, Math.Max(1, Json.Num(a, "limit") ?? 200));

            var matched = Space(doc, tr).Where(e =>
            {
                // type is a DXF class name, such as LINE or LWPOLYLINE, compared in upper case.
                if (type != null && e.GetRXClass().DxfName != type) return false;
                if (layer != null && !string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)) return false;
                if (handles != null && !handles.Contains(e.Handle.ToString())) return false;
                if (box != null)
                {
                    try
                    {
                        Extents3d ex = e.GeometricExtents;
                        // This is an overlap test, not containment: an object partly inside the
                        // window matches.
                        if (ex.MaxPoint.X < box[0] || ex.MinPoint.X > box[2]
                            || ex.MaxPoint.Y < box[1] || ex.MinPoint.Y > box[3]) return false;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { return false; } // no extents (empty text)
                }
                return true;
            }).Select(e => e.ObjectId).ToList();

            // count covers every match; only the requested page is described.
            var page = matched.Skip(offset).Take(limit).Select(id => (object)Describe(tr, id, false)).ToList();
            return Json.Obj("count", (double)matched.Count, "returned", (double)page.Count, "entities", page);
        }

        /// <summary>What is in the drawing: objects, layers, what the person has selected.</summary>
        static Dictionary<string, object> Inspect(Document doc, Transaction tr)
        {
            var db = doc.Database;

            // One pass over the space: cheap even for big drawings, O(n).
            var byType = new SortedDictionary<string, int>();
            var onLayer = new SortedDictionary<string, int>();
            foreach (var e in Space(doc, tr))
            {
                string type = e.GetRXClass().DxfName;
                byType[type] = byType.TryGetValue(type, out var t) ? t + 1 : 1;
                onLayer[e.Layer] = onLayer.TryGetValue(e.Layer, out var l) ? l + 1 : 1;
            }

            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var layers = new List<object>();
            foreach (ObjectId id in table)
            {
                // At most 200 layers are listed, while the counts in onLayer cover every object.
                if (layers.Count >= 200) break;
                var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                layers.Add(Json.Obj(
                    "name", l.Name,
                    "color", (double)l.Color.ColorIndex,
                    "objects", (double)(onLayer.TryGetValue(l.Name, out int n) ? n : 0),
                    "off", l.IsOff,
                    "frozen", l.IsFrozen,
                    "locked", l.IsLocked));
            }

            var w = Watch(doc);
            var result = Json.Obj(
                "drawing", doc.Name,
                "objects", (double)byType.Values.Sum(),
                "by_type", byType.ToDictionary(kv => kv.Key, kv => (object)(double)kv.Value),
                "layers", layers,
                "current_layer", ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name,
                "units", Units(db.Insunits),
                "space", db.TileMode ? "model" : "paper");
            // An empty drawing's EXTMIN and EXTMAX describe no geometry, so extents are left out.
            if (byType.Count > 0)
                result["extents"] = new List<object> { P(db.Extmin), P(db.Extmax) };
            lock (w.Gate)
            {
                result["selection"] = w.Selection.Take(100).Select(id => (object)id.Handle.ToString()).ToList();
                result["recent_commands"] = w.Recent.Cast<object>().ToList();
            }
            return result;
        }

        // The plugin watches what happens in each drawing rather than on request.
        // Watches are per document: when one goes, nothing may still hang on its
        // database or editor.
        static readonly Dictionary<Document, DocWatch> Watches = new Dictionary<Document, DocWatch>();

        /// <summary>The watch over a drawing; created the first time we look or work there.</summary>
        public static DocWatch Watch(Document doc)
        {
            // Watches has no lock of its own, so call this only on AutoCAD's thread. The entry is
            // stored before the handlers are attached, so each document gets one set of handlers.
            if (Watches.TryGetValue(doc, out var existing)) return existing;
            var w = new DocWatch();
            Watches[doc] = w;

            // Always on the drawing's own thread.
            var ed = doc.Editor;
            var db = doc.Database;

            // Events of AutoCAD's own. They only record, under the watch's lock.
            doc.CommandWillStart += (s, e) =>
            {
                lock (w.Gate)
                {
                    // What happens in AutoCAD, including commands the ai runs, widens the context.
                    if (!e.GlobalCommandName.StartsWith("RALVENOR_"))
                    {
                        w.Recent.Add(e.GlobalCommandName);
                        // Only the last 30 commands are kept.
                        if (w.Recent.Count > 30) w.Recent.RemoveAt(0);
                    }
                    w.Started.Add(e.GlobalCommandName);
                }
                w.Touch();
            };
            doc.CommandEnded += (s, e) => w.Touch();
            doc.CommandCancelled += (s, e) => { lock (w.Gate) w.Cancelled = true; w.Touch(); };
            doc.CommandFailed += (s, e) => { lock (w.Gate) w.Failed = true; w.Touch(); };
            doc.ImpliedSelectionChanged += (s, e) =>
            {
                var sel = ed.SelectImplied();
                lock (w.Gate)
                    w.Selection = sel.Status == PromptStatus.OK && sel.Value != null
                        ? sel.Value.GetObjectIds() : new ObjectId[0];
            };
            // Quiet and Touch drive the wait loop in CommandLine.
            ed.EnteringQuiescentState += (s, e) => { w.Quiet = true; w.Touch(); };
            ed.LeavingQuiescentState += (s, e) => { w.Quiet = false; w.Touch(); };
            Action<string> prompt = m => { lock (w.Gate) w.Prompt = (m ?? "").Trim(); w.Touch(); };
            ed.PromptingForPoint += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForCorner += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForDistance += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForAngle += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForKeyword += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForString += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForInteger += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForDouble += (s, e) => prompt(((PromptOptions)e.Options).Message);
            ed.PromptingForEntity += (s, e) => prompt(((PromptOptions)e.Options).Message);
            // MessageForAdding can be null, so a default prompt stands in.
            ed.PromptingForSelection += (s, e) => prompt(e.Options.MessageForAdding ?? "Select objects:");

            db.ObjectAppended += (s, e) =>
            {
                if (e.DBObject is Entity)
                {
                    lock (w.Gate) w.Added.Add(e.DBObject.ObjectId);
                    w.Touch();
                }
            };
            db.ObjectErased += (s, e) =>
            {
                // Erased is false when an object is unerased, for example by undo. Only real
                // erasures are recorded.
                if (e.DBObject is Entity && e.Erased)
                {
                    lock (w.Gate) w.Erased.Add(e.DBObject.ObjectId);
                    w.Touch();
                }
            };
            db.ObjectModified += (s, e) =>
            {
                if (e.DBObject is Entity)
                {
                    // Modification does not call Touch, so edits alone never extend the wait in
                    // CommandLine.
                    lock (w.Gate) w.Modified.Add(e.DBObject.ObjectId);
                }
            };
            return w;
        }

        /// <summary>What AutoCAD has right now, gathered where the palette looks. Cheap.</summary>
        public static string Context() => Read((doc, tr) =>
        {
            // Quick counts: this runs with every prompt, so no geometry walk.
            var info = Inspect(doc, tr);

            string summary = "drawing: " + info["objects"] + " objects ("
                + string.Join(", ", ((Dictionary<string, object>)info["by_type"]).Select(kv => kv.Key + " " + kv.Value)) + ")"
                + "; layers: " + string.Join(", ", ((List<object>)info["layers"])
                    .Where(l => Json.Num(l, "objects") > 0).Take(30)
                    .Select(l => Json.Str(l, "name") + " " + Json.Num(l, "objects")))
                + "; current layer " + info["current_layer"]
                + "; extents " + (info.ContainsKey("extents") ? Json.Write(info["extents"]) : "empty")
                + "; units " + info["units"] + "; " + info["space"] + " space";

            var w = Watch(doc);
            ObjectId[] sel;
            List<string> recent;
            lock (w.Gate) { sel = w.Selection; recent = w.Recent.ToList(); }
            // Only the first 8 selected objects are described; the full count is passed
            // separately.
            var picked = sel.Take(8).Select(id => Describe(tr, id, false)).Where(d => d != null)
                .Select(d => Json.Write(d)).ToList();

            return Ai.Context(summary, picked, sel.Length, recent);
        });
    }
}

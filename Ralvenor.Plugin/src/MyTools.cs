using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using Ralvenor.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// The person's saved commands (kept by ToolStore) as AutoCAD commands: loaded in every
    /// drawing, watched by ToolGuard while they run, and saved, run and deleted from the palette.
    /// </summary>
    static class MyTools
    {
        /// <summary>
        /// At start: every saved command in every open drawing and in each one opened later, and
        /// the guard over their runs.
        /// </summary>
        public static void Init()
        {
            var dm = AcApp.DocumentManager;
            dm.DocumentCreated += (s, e) => Load(e.Document, List());
            foreach (Document d in dm) Load(d, List());
            ToolGuard.Install();
            Guard();
        }

        public static List<SavedTool> List() => ToolStore.List();

        /// <summary>
        /// Whether AutoCAD already answers to this name: one of its own commands, a loaded
        /// application's, or an alias in acad.pgp. AutoLISP commands, ours among them, do not count.
        /// </summary>
        public static bool AcadHas(string name)
        {
            if ((Utils.IsCommandNameInUse(name) & (CommandTypeFlags.CoreCmd | CommandTypeFlags.ARXCmd)) != 0) return true;
            // AutoCAD reads the first acad.pgp on its support path. A line such as "L, *LINE" names
            // the alias before its comma; lines starting with ';' are comments.
            foreach (var dir in (AcApp.GetSystemVariable("ACADPREFIX") as string ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string pgp = Path.Combine(dir.Trim(), "acad.pgp");
                if (File.Exists(pgp))
                    return File.ReadAllLines(pgp).Any(l => !l.TrimStart().StartsWith(";")
                        && l.Split(',')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        /// <summary>
        /// Saved and loaded in every open drawing. ToolStore checks the code again, whatever the
        /// palette showed, and a refusal throws with the reason.
        /// </summary>
        public static SavedTool Save(string name, string code, string explanation)
        {
            var tool = ToolStore.Save(name, code, explanation);
            foreach (Document d in AcApp.DocumentManager) Load(d, new[] { tool });
            Guard();
            Log.Write("tools: saved " + tool.Name);
            return tool;
        }

        /// <summary>Gone from the store and from the open drawings, so the name no longer runs at all.</summary>
        public static void Delete(string name)
        {
            ToolStore.Delete(name);
            Guard();
            if (Plain.IsMatch(name))
                foreach (Document d in AcApp.DocumentManager)
                    d.SendStringToExecute("(setq c:" + name + " nil) ", false, false, false);
            Log.Write("tools: deleted " + name);
        }

        /// <summary>Typed in the active drawing like any command, so ToolGuard sees it start.</summary>
        public static void Run(string name) => Ui.AcadDoc()?.SendStringToExecute(name + " ", true, false, true);

        /// <summary>Each intact command's file, loaded as (load "path") typed in the drawing would.</summary>
        static void Load(Document doc, IEnumerable<SavedTool> tools)
        {
            if (doc == null) return;
            // AutoLISP reads a backslash in a string as an escape; forward slashes need none.
            foreach (var t in tools.Where(t => t.Intact))
                doc.SendStringToExecute("(load \"" + ToolStore.LispFile(t.Name).Replace('\\', '/') + "\") ", false, false, false);
        }

        /// <summary>Every saved name counts as ours while it runs, intact or not.</summary>
        static void Guard() => ToolGuard.SetNames(List().Select(t => t.Name));

        /// <summary>A name that can be typed into AutoLISP as it is.</summary>
        static readonly Regex Plain = new Regex("^[A-Za-z0-9_-]{1,31}$", RegexOptions.CultureInvariant);
    }
}

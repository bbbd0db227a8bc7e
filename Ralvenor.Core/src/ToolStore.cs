using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ralvenor.Core
{
    /// <summary>One saved command as listed: intact when its file still passes Lisp.Check.</summary>
    public sealed class SavedTool
    {
        public string Name { get; set; }
        public string Explanation { get; set; }
        public bool Intact { get; set; }
        /// <summary>Why the command does not load, or null when it is intact.</summary>
        public string Problem { get; set; }
    }

    /// <summary>
    /// The saved commands' files: in Dir, NAME.lsp holds the code AutoCAD loads and NAME.txt
    /// its explanation, so every later start finds them.
    /// </summary>
    public static class ToolStore
    {
        public static string Dir { get { return Path.Combine(Settings.Dir, "tools"); } }

        /// <summary>The code file of a command; "C:" before the name is dropped.</summary>
        public static string LispFile(string name) { return Path.Combine(Dir, Bare(name) + ".lsp"); }
        static string TextFile(string name) { return Path.Combine(Dir, Bare(name) + ".txt"); }

        /// <summary>Names are stored in upper case, so "room" and "ROOM" are one file on every system.</summary>
        static string Bare(string name)
        {
            name = (name ?? "").Trim();
            if (name.StartsWith("c:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(2);
            return name.ToUpperInvariant();
        }

        /// <summary>Every saved command by name, each checked again as it is now on disk.</summary>
        public static List<SavedTool> List()
        {
            if (!Directory.Exists(Dir)) return new List<SavedTool>();
            return Directory.GetFiles(Dir)
                .Where(f => Path.GetExtension(f).Equals(".lsp", StringComparison.OrdinalIgnoreCase))
                .Select(Read)
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        static SavedTool Read(string file)
        {
            var tool = new SavedTool { Name = Path.GetFileNameWithoutExtension(file) };
            try
            {
                string textFile = TextFile(tool.Name);
                tool.Explanation = File.Exists(textFile) ? File.ReadAllText(textFile) : "";
                // A file edited outside the palette lists as not intact, with the reason.
                tool.Problem = Lisp.Check(tool.Name, File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                tool.Problem = "the file cannot be read: " + ex.Message;
            }
            tool.Intact = tool.Problem == null;
            return tool;
        }

        /// <summary>
        /// Checks the code again and writes the command, replacing one of the same name. Throws
        /// InvalidOperationException with the reason when the code breaks a rule.
        /// </summary>
        public static SavedTool Save(string name, string code, string explanation)
        {
            string problem = Lisp.Check(name, code);
            if (problem != null) throw new InvalidOperationException(problem);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(TextFile(name), (explanation ?? "").Trim());
            File.WriteAllText(LispFile(name), code);
            return Read(LispFile(name));
        }

        /// <summary>Removes the command's files; throws when there is no such command.</summary>
        public static void Delete(string name)
        {
            if (!File.Exists(LispFile(name))) throw new InvalidOperationException(Bare(name) + " is not a saved command");
            File.Delete(LispFile(name));
            File.Delete(TextFile(name));
        }

        /// <summary>The command's code as stored, for the palette; empty when it cannot be read.</summary>
        public static string Code(SavedTool tool)
        {
            try { return File.ReadAllText(LispFile(tool.Name)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return ""; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralvenor.Core
{
    /// <summary>
    /// Which other drawing the assistant may read: a full path to a .dwg or .dxf that the
    /// person typed in this conversation or attached to it, and that can be read.
    /// </summary>
    public static class OtherFile
    {
        const long MaxBytes = 200L * 1024 * 1024;

        /// <summary>
        /// Characters that may stand right before a typed path besides a space: quotes, brackets
        /// and the hyphen of a Hebrew prefix ("מ-C:\a.dwg").
        /// </summary>
        const string Openers = "\"'`“”„«»‘’״([{<-־";

        /// <summary>
        /// A .dwg or .dxf ending, not followed by more of a name (".dwgx", ".dwg.bak").
        /// </summary>
        static readonly Regex Ending = new Regex(@"\.(dwg|dxf)(?![\p{L}\p{N}]|\.[\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The full path of a .dwg or .dxf, or null and why. Quotes and spaces around it are
        /// dropped; a relative path is refused. Whether the file is there is not asked here.
        /// </summary>
        public static string Normalize(string path, out string why)
        {
            why = null;
            string p = (path ?? "").Trim().Trim('"', '\'').Trim();
            if (p.Length == 0) { why = "no path was given"; return null; }
            string full;
            try
            {
                // A path is full when making it full leaves its root as it was: "C:\a.dwg" and
                // "\\server\share\a.dwg" on Windows, "/a.dwg" here. "a.dwg", "\a.dwg" and
                // "C:a.dwg" all gain a root from the current folder or drive.
                full = Path.GetFullPath(p);
                string root = Path.GetPathRoot(p).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                if (root.Length == 0 || !root.Equals(Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
                { why = "the full path of the drawing is needed, not a relative one"; return null; }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                why = "this is not a valid path";
                return null;
            }
            if (!Drawing(full)) { why = "only .dwg and .dxf drawings can be read"; return null; }
            return full;
        }

        /// <summary>Why the file cannot be read, or null.</summary>
        public static string CheckFile(string full)
        {
            if (Directory.Exists(full)) return "this is a folder, not a drawing";
            if (!File.Exists(full)) return "there is no such file";
            if (!Drawing(full)) return "only .dwg and .dxf drawings can be read";
            long size = new FileInfo(full).Length;
            if (size > MaxBytes) return "the drawing is too large (" + (size >> 20) + " MB; at most " + (MaxBytes >> 20) + " MB)";
            return null;
        }

        /// <summary>
        /// Whether the person typed this path in one of the conversation's requests (quoted or
        /// not, with spaces or not) or attached it. Both lists come from the palette.
        /// </summary>
        public static bool Named(string full, IEnumerable<string> said, IEnumerable<string> picked)
        {
            if (string.IsNullOrEmpty(full)) return false;
            if (picked.Any(p => Same(p, full))) return true;
            foreach (string text in said)
            {
                // Every stretch from the start of a word to a .dwg or .dxf ending is tried as a
                // path, so a path with spaces in it is found too.
                foreach (Match ending in Ending.Matches(text ?? ""))
                {
                    int end = ending.Index + ending.Length;
                    for (int start = 0; start < ending.Index; start++)
                    {
                        if (start > 0 && !char.IsWhiteSpace(text[start - 1]) && Openers.IndexOf(text[start - 1]) < 0) continue;
                        if (Same(Normalize(text.Substring(start, end - start), out string why), full)) return true;
                    }
                }
            }
            return false;
        }

        static bool Drawing(string path)
        {
            string extension = Path.GetExtension(path);
            return extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Windows paths ignore case; paths here do not.</summary>
        static bool Same(string a, string b)
        {
            return a != null && a.Equals(b, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }
}

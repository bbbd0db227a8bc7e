using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvenor.Core
{
    /// <summary>
    /// The rules a saved command's AutoLISP must keep, as the propose_command tool states them.
    /// The code is read the way AutoLISP reads it (strings, comments and nesting), so a name
    /// inside a string or a comment is never taken for a call.
    /// </summary>
    public static class Lisp
    {
        static readonly Regex Name = new Regex("^[A-Za-z0-9_-]{1,31}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Functions a saved command may not name anywhere, with the reason. A name counts even
        /// when it is only passed along, as in (mapcar 'load ...), because it can be called there.
        /// </summary>
        static readonly Dictionary<string, string> Refused = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "load", "it runs code that was not approved" },
            { "autoload", "it runs code that was not approved" },
            { "arxload", "it runs code that was not approved" },
            { "autoarxload", "it runs code that was not approved" },
            { "arxunload", "it changes the loaded code" },
            { "eval", "it runs code made while the command runs" },
            { "read", "it turns text into code" },
            { "apply", "it calls a function chosen while the command runs" },
            { "set", "it assigns a name chosen while the command runs" },
            { "menucmd", "it runs menu macros" },
            { "defun-q-list-set", "it changes code" },
            { "open", "it reaches files" },
            { "close", "it reaches files" },
            { "read-line", "it reaches files" },
            { "write-line", "it reaches files" },
            { "read-char", "it reaches files" },
            { "write-char", "it reaches files" },
            { "findfile", "it reaches files" },
            { "findtrustedfile", "it reaches files" },
            { "getfiled", "it reaches files" },
            { "getenv", "it reaches the system's settings" },
            { "setenv", "it reaches the system's settings" },
            { "getcfg", "it reaches the program's settings" },
            { "setcfg", "it reaches the program's settings" },
            { "startapp", "it starts another program" },
        };

        /// <summary>Name beginnings refused as families, with the reason.</summary>
        static readonly string[,] RefusedPrefixes =
        {
            { "vla-", "COM objects reach beyond the drawing" },
            { "vlax-", "COM objects reach beyond the drawing" },
            { "vlr-", "reactors run code later, outside the command" },
            { "vlisp-", "it compiles or loads code" },
            { "acet-", "Express Tools functions reach files and the system" },
            { "dos_", "DOSLib functions reach files and the system" },
        };

        /// <summary>The vl- functions that only work on strings and lists; every other vl- name is refused.</summary>
        static readonly HashSet<string> StringAndList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "vl-list->string", "vl-list*", "vl-list-length", "vl-consp", "vl-every", "vl-some",
            "vl-member-if", "vl-member-if-not", "vl-position", "vl-remove", "vl-remove-if",
            "vl-remove-if-not", "vl-sort", "vl-sort-i", "vl-prin1-to-string", "vl-princ-to-string",
        };

        /// <summary>
        /// System variables that only shape drawing: snaps, layers, styles and units. Every DIM
        /// variable counts too (see Drafting).
        /// </summary>
        static readonly HashSet<string> DraftingVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ANGBASE", "ANGDIR", "APERTURE", "ATTDIA", "ATTMODE", "ATTREQ", "AUNITS", "AUPREC", "AUTOSNAP",
            "BLIPMODE", "CANNOSCALE", "CECOLOR", "CELTSCALE", "CELTYPE", "CELWEIGHT", "CETRANSPARENCY",
            "CHAMFERA", "CHAMFERB", "CHAMFERC", "CHAMFERD", "CLAYER", "CMDECHO", "CMLJUST", "CMLSCALE",
            "CMLSTYLE", "DRAGMODE", "ELEVATION", "FILLETRAD", "FILLMODE", "GRIDMODE", "GRIDUNIT", "HIGHLIGHT",
            "HPANG", "HPASSOC", "HPCOLOR", "HPGAPTOL", "HPLAYER", "HPNAME", "HPSCALE", "HPSPACE",
            "HPTRANSPARENCY", "INSUNITS", "LTSCALE", "LUNITS", "LUPREC", "LWDISPLAY", "MIRRTEXT", "MSLTSCALE",
            "OFFSETDIST", "OFFSETGAPTYPE", "ORTHOMODE", "OSMODE", "OSNAPCOORD", "PDMODE", "PDSIZE", "PELLIPSE",
            "PICKADD", "PICKBOX", "PLINEGEN", "PLINEWID", "POLARANG", "POLARMODE", "POLYSIDES", "PSLTSCALE",
            "SNAPANG", "SNAPBASE", "SNAPMODE", "SNAPUNIT", "TEXTSIZE", "TEXTSTYLE", "THICKNESS", "TRACEWID",
            "TRIMMODE", "UCSFOLLOW", "UCSICON",
        };

        /// <summary>
        /// Null when the proposal may be shown for saving, else the reason. "C:NAME" and "NAME"
        /// are one name. Whether AutoCAD already has the name is not asked here.
        /// </summary>
        public static string Check(string name, string lisp)
        {
            name = (name ?? "").Trim();
            if (name.StartsWith("c:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(2);
            if (!Name.IsMatch(name)) return "the name must be 1 to 31 Latin letters, digits, _ or -";

            List<Form> forms = Read(lisp ?? "", out string problem);
            if (forms == null) return problem;
            string shape = "the code must be exactly one (defun c:" + name.ToUpperInvariant() + " (/ locals) ...) and nothing else";
            if (forms.Count != 1) return shape;
            List<Form> items = forms[0].Items;
            if (items == null || items.Count < 3 || !Is(items[0], "defun") || !Is(items[1], "c:" + name)) return shape;
            // A command is called with no arguments, so its list holds only "/" and locals.
            List<Form> locals = items[2].Items;
            if (locals == null || (locals.Count > 0 && !Is(locals[0], "/")))
                return "a command takes no arguments: (defun c:" + name.ToUpperInvariant() + " (/ locals) ...)";
            // The body is walked from the first form after the locals.
            foreach (Form form in items.Skip(3))
            {
                problem = Walk(form, false);
                if (problem != null) return problem;
            }
            return null;
        }

        /// <summary>
        /// Whether a command may not run while a saved command runs: the same blocked list as the
        /// assistant's command lines, prefixes such as "_." ignored.
        /// </summary>
        public static bool BlockedInTool(string command)
        {
            return CommandGuard.IsBlocked(command);
        }

        /// <summary>One form as read: a symbol or number, a string, or a list.</summary>
        sealed class Form
        {
            public string Atom;
            public string Text;
            public List<Form> Items;
        }

        static bool Is(Form form, string symbol)
        {
            return form.Atom != null && form.Atom.Equals(symbol, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The top-level forms, or null and the problem. A quote is read as the form it quotes,
        /// so quoted names are checked like any other.
        /// </summary>
        static List<Form> Read(string code, out string problem)
        {
            problem = null;
            var top = new List<Form>();
            var outer = new Stack<List<Form>>();
            List<Form> current = top;
            int i = 0;
            while (i < code.Length)
            {
                char c = code[i];
                if (char.IsWhiteSpace(c) || c == '\'') { i++; continue; }
                if (c == ';')
                {
                    // ";|" opens a comment that runs to "|;", across lines; a lone ";" runs to the
                    // end of its line.
                    if (i + 1 < code.Length && code[i + 1] == '|')
                    {
                        int close = code.IndexOf("|;", i + 2, StringComparison.Ordinal);
                        if (close < 0) { problem = "a ;| comment is not closed with |;"; return null; }
                        i = close + 2;
                    }
                    else
                    {
                        int end = code.IndexOf('\n', i);
                        i = end < 0 ? code.Length : end + 1;
                    }
                    continue;
                }
                if (c == '(')
                {
                    var list = new Form { Items = new List<Form>() };
                    current.Add(list);
                    outer.Push(current);
                    current = list.Items;
                    i++;
                    continue;
                }
                if (c == ')')
                {
                    if (outer.Count == 0) { problem = "a ) closes nothing"; return null; }
                    current = outer.Pop();
                    i++;
                    continue;
                }
                if (c == '"')
                {
                    // A backslash keeps the next character in the string, so \" does not end it.
                    var text = new StringBuilder();
                    i++;
                    while (i < code.Length && code[i] != '"')
                    {
                        if (code[i] == '\\' && i + 1 < code.Length) i++;
                        text.Append(code[i]);
                        i++;
                    }
                    if (i >= code.Length) { problem = "a string is not closed"; return null; }
                    i++;
                    current.Add(new Form { Text = text.ToString() });
                    continue;
                }
                // A symbol or number runs to the next space, parenthesis, quote or comment.
                int start = i;
                while (i < code.Length && !char.IsWhiteSpace(code[i]) && "()'\";".IndexOf(code[i]) < 0) i++;
                current.Add(new Form { Atom = code.Substring(start, i - start) });
            }
            if (outer.Count > 0) { problem = "a ( is not closed"; return null; }
            return top;
        }

        /// <summary>The first rule the form breaks, or null. head says the form is called.</summary>
        static string Walk(Form form, bool head)
        {
            if (form.Text != null) return null;
            if (form.Atom != null) return Symbol(form.Atom, head);
            List<Form> items = form.Items;
            if (items.Count > 0 && (Is(items[0], "command") || Is(items[0], "command-s")))
            {
                // A bare (command) only cancels. Otherwise the command's name must be text and not
                // a blocked command. Later texts are the command's answers ("_Close" of PLINE is
                // no CLOSE); a command started among them is vetoed by the plug-in as it runs.
                if (items.Count > 1 && items[1].Text == null)
                    return "(command ...) needs the command's name as text, like (command \"_.LINE\" ...)";
                if (items.Count > 1 && CommandGuard.IsBlocked(items[1].Text))
                    return items[1].Text.Trim().TrimStart('_', '.', '-', '\'', '+').ToUpperInvariant()
                        + " is not allowed in a saved command: it saves files, loads code or leaves the drawing";
            }
            if (items.Count > 0 && Is(items[0], "setvar"))
            {
                if (items.Count < 2 || items[1].Text == null)
                    return "setvar needs the variable's name as text, like (setvar \"OSMODE\" 0)";
                if (!Drafting(items[1].Text.Trim()))
                    return "setvar " + items[1].Text.Trim().ToUpperInvariant() + " is not allowed: only drafting variables (OSMODE, CLAYER, ORTHOMODE...)";
            }
            for (int i = 0; i < items.Count; i++)
            {
                string problem = Walk(items[i], i == 0);
                if (problem != null) return problem;
            }
            return null;
        }

        static bool Drafting(string variable)
        {
            return DraftingVariables.Contains(variable) || variable.StartsWith("DIM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The rule a symbol breaks, or null.</summary>
        static string Symbol(string symbol, bool head)
        {
            string lower = symbol.ToLowerInvariant();
            if (lower == "defun" || lower == "defun-q") return "a nested defun is not allowed: one command, one defun";
            // These are checked where they are called; passed along, their arguments could not be.
            if (!head && (lower == "command" || lower == "command-s" || lower == "setvar"))
                return lower + " may only be called directly, with its name as text";
            if (Refused.TryGetValue(lower, out string why)) return lower + " is not allowed in a saved command: " + why;
            for (int i = 0; i < RefusedPrefixes.GetLength(0); i++)
                if (lower.StartsWith(RefusedPrefixes[i, 0], StringComparison.Ordinal))
                    return lower + " is not allowed in a saved command: " + RefusedPrefixes[i, 1];
            if (lower.StartsWith("vl-", StringComparison.Ordinal) && !lower.StartsWith("vl-string", StringComparison.Ordinal) && !StringAndList.Contains(lower))
                return lower + " is not allowed in a saved command: only the vl- string and list functions are";
            return null;
        }
    }
}

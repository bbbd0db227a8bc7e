using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralvenor.Core
{
    /// <summary>Decides whether a command line may reach AutoCAD from a tool. Pure, so it is testable.</summary>
    public static class CommandGuard
    {
        public static Verdict Check(string text, out string why)
        {
            why = null;
            var t = text ?? "";
            // Only trailing line breaks are allowed; any left inside count as a second command.
            t = t.TrimEnd('\r', '\n');

            if (t.IndexOf('\r') >= 0 || t.IndexOf('\n') >= 0)
            {
                why = "one command line per call (no line breaks)";
                return Verdict.Deny;
            }
            // SHELL and friends over the keyboard: the same thing from the AI chat. The prefixes
            // AutoCAD accepts in front of a command name are taken off before the name is looked up.
            foreach (var raw in t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each word is checked, not just the first, so a blocked name after other input is
                // still caught.
                var c = raw.TrimStart('_', '.', '-', '\'', '+');
                if (Blocked.Contains(c))
                {
                    why = c.ToUpperInvariant() + " is not allowed from the AI assistant";
                    return Verdict.Deny;
                }
            }

            // Taking out the handent form first lets a picker result pass without counting its
            // parentheses as AutoLISP.
            var body = Handent.Replace(t, ""); // the one handled form: (handent "40")
            // No parentheses and no "!" means no AutoLISP, so the line passes as a plain command.
            if (body.IndexOf('(') < 0 && body.IndexOf('!') < 0 && body.IndexOf(')') < 0)
                return Verdict.Ok;

            // "( command" is folded to "(command" so spaces cannot hide a blocked call.
            var inner = Regex.Replace(body.ToLowerInvariant(), @"\(\s+", "(");
            // A line that starts with "(" is denied whatever its function, not only the names
            // listed.
            if (BadLisp.FirstOrDefault(inner.Contains) != null || body.TrimStart().StartsWith("("))
            {
                why = "AutoLISP is not allowed from the AI assistant";
                return Verdict.Deny;
            }
            why = "AutoLISP needs your confirmation";
            // Any other AutoLISP, such as "!" or a call inside the line, is left to the user.
            return Verdict.Confirm;
        }

        // Loading a program, leaving the drawing, writing a file: none of it is sensible from a
        // model, and all of it is one keystroke away.
        static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SHELL", "SH", "START", "STARTAPP", "BROWSER", "NETLOAD", "APPLOAD", "ARX",
            "LOAD", "SCRIPT", "RSCRIPT", "VBARUN", "VBALOAD", "VBAIDE", "VBASTMT",
            "VBAMAN", "VLIDE", "VLISP", "PYLOAD", "ACTIONPLAY", "CUI", "CUILOAD",
            "CUIIMPORT", "MENULOAD", "SECURELOAD", "TRUSTEDPATHS",
            "QUIT", "EXIT", "CLOSE", "CLOSEALL", "SAVEAS", "QSAVE", "SAVE", "PUBLISH",
            "EXPORT", "WBLOCK", "OPEN", "NEW"
        };

        static readonly string[] BadLisp =
        {
            "(command", "(vl-", "(vla", "(vlax", "(vlr-", "(load", "(arxload", "(autoload",
            "(startapp", "(dos_", "(acet-", "(eval", "(apply", "(defun", "(setq",
            "(setvar", "(setenv", "(open", "(write", "(read", "(findfile", "(getenv",
            "(vl-file", "(cmdf", "(command-s"
        };

        // The only quoted argument a legitimate picker name uses.
        static readonly Regex Handent = new Regex("\\(handent \"[0-9A-Fa-f]+\"\\)", RegexOptions.CultureInvariant);
    }
}

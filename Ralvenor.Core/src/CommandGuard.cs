using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralvenor.Core
{
    /// <summary>
    /// Decides whether a command line that the AI asked for may run.
    /// Kept in Ralvenor.Core so the MCP process applies EXACTLY the same rules as the
    /// host.
    /// </summary>
    public static class CommandGuard
    {
        // Command names that can reach the operating system, the program itself,
        // its settings, or files outside the drawing.
        static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SHELL", "SH", "START", "STARTAPP", "BROWSER",
            "NETLOAD", "APPLOAD", "ARX", "LOAD", "SCRIPT", "RSCRIPT",
            "VBARUN", "VBALOAD", "VBAIDE", "VBASTMT", "VBAMAN", "VLIDE", "VLISP",
            "PYLOAD", "ACTIONPLAY", "CUI", "CUILOAD", "CUIIMPORT", "MENULOAD",
            "SECURELOAD", "TRUSTEDPATHS",
            "QUIT", "EXIT", "CLOSE", "CLOSEALL",
            "SAVEAS", "QSAVE", "SAVE", "PUBLISH", "EXPORT", "WBLOCK", "OPEN", "NEW", "SAVEALL", "QNEW",
            "DXFOUT", "STLOUT", "ACISOUT", "BMPOUT", "JPGOUT", "PNGOUT", "TIFOUT", "WMFOUT",
            "EPSOUT", "PSOUT", "EXPORTPDF", "EXPORTDWF", "EXPORTDWFX", "EXPORTLAYOUT",
            "ETRANSMIT", "ARCHIVE", "MOVEBAK", "ATTEXT", "DATAEXTRACTION",
            "HYPERLINK", "ATTACHURL", "SENDMAIL", "SHARE", "SHAREVIEW", "RECOVER", "RECOVERALL", "DWGCONVERT"
        };
        /// <summary>
        /// These are matched as substrings of the lowercased line, so "(vl-" also catches every
        /// longer "(vl-..." name.
        /// </summary>
        static readonly string[] BadLisp =
        {
            "(command", "(vl-", "(vla", "(vlax", "(vlr-", "(load", "(arxload", "(autoload", "(startapp",
            "(dos_", "(acet-", "(eval", "(apply", "(defun", "(setq", "(setvar", "(setenv", "(open", "(write",
            "(read", "(findfile", "(getenv", "(vl-file", "(cmdf", "(command-s"
        };

        // A handle reference is a handle, not AutoLISP, when it is the only LISP in the line.
        static readonly Regex Handent = new Regex("\\(handent \"[0-9A-Fa-f]+\"\\)", RegexOptions.CultureInvariant);

        public static bool IsBlocked(string token)
        {
            // Prefixes like "_", ".", "-", "'" and "+" are stripped and case is ignored, so
            // "_.shell" and "'-SAVEAS" still match.
            return Blocked.Contains((token ?? "").Trim().TrimStart('_', '.', '-', '\'', '+'));
        }

        /// <summary>
        /// Ok: no AutoLISP and no blocked command, so it runs without asking.
        /// Confirm: harmless-looking AutoLISP, so the user sees the line.
        /// Deny: a line break, a blocked command, or AutoLISP that can reach beyond the drawing.
        /// </summary>
        public static Verdict Check(string text, out string why)
        {
            why = null;
            // A trailing line break is dropped. Any other break denies, because it would start a
            // second command.
            var line = (text ?? "").TrimEnd('\r', '\n');
            if (line.IndexOf('\r') >= 0 || line.IndexOf('\n') >= 0)
            { why = "one command line per call (no line breaks)"; return Verdict.Deny; }
            // Every token is checked, not only the first. For example, "_LINE 0,0 SAVE" is denied
            // because of SAVE.
            foreach (var tok in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = tok.TrimStart('_', '.', '-', '\'', '+');
                if (IsBlocked(tok))
                { why = t.ToUpperInvariant() + " is not allowed from the AI assistant"; return Verdict.Deny; }
            }
            // For example, a line holding only (handent "2A") has no LISP left and is Ok.
            var s = Handent.Replace(line, "");       // a handle is data, not code
            // "!" also reads an AutoLISP variable, so it counts as LISP.
            if (s.IndexOf('(') < 0 && s.IndexOf('!') < 0 && s.IndexOf(')') < 0) return Verdict.Ok;
            // "( command" is squeezed to "(command" so spacing cannot slip past the list.
            var low = Regex.Replace(s.ToLowerInvariant(), @"\(\s+", "(");
            // Any line that starts with "(" is denied, even if it is not listed. Only inline LISP
            // such as "CIRCLE 0,0 (* 2 3)" or "!x" reaches Confirm.
            if (BadLisp.FirstOrDefault(low.Contains) != null || s.TrimStart().StartsWith("("))
            { why = "AutoLISP is not allowed from the AI assistant"; return Verdict.Deny; }
            why = "AutoLISP needs your confirmation";
            return Verdict.Confirm;
        }
    }
}

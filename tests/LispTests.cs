/*
 * Checks two things. Lisp.Check returns null for an accepted command definition and otherwise a
 * reason text. Lisp.BlockedInTool judges command names against the command guard's list. The
 * accepted sample reads points and system variables and runs drawing commands, while forbidden
 * names appear only inside strings and comments.
 */
using Ralvenor.Core;
using Xunit;

public class LispTests
{
    /// <summary>
    /// Forbidden names sit inside a prompt string and a ;| |; block comment, and vl- functions for
    /// strings and lists are called, so the sample shows that only real calls are judged.
    /// </summary>
    const string Plain = "(defun c:RECT2 (/ p q old) ; two corners\n"
        + "  (setq old (getvar \"OSMODE\") p (getpoint \"First (load \\\"x\\\") corner: \"))\n"
        + "  ;| (command \"_.SAVEAS\") and (startapp \"x\") are comments here |;\n"
        + "  (setvar \"OSMODE\" 0)\n"
        + "  (setq q (getcorner p \"\\nOther corner:\"))\n"
        + "  (command \"_.RECTANG\" p q \"_.PLINE\" p q \"@1,0\" \"_Close\")\n"
        + "  (setvar \"OSMODE\" old)\n"
        + "  (princ (vl-string-trim \" \" (strcat \"done \" (vl-princ-to-string (vl-sort '(2 1) '<)))))\n"
        + "  (princ))";

    [Fact]
    public void DrawingCommandPassesEvenWithForbiddenNamesInStringsAndComments()
    {
        // The name is matched without regard to case, with or without a C: prefix.
        Assert.Null(Lisp.Check("rect2", Plain));
        Assert.Null(Lisp.Check("C:Rect2", Plain));
        // Underscores, hyphens and digits are accepted in a name, and so is an empty parameter
        // list.
        Assert.Null(Lisp.Check("A_b-9", "(defun c:a_b-9 () (command))"));
    }

    /// <summary>
    /// Each row gives the command name, the source, and a part of the reason that must appear.
    /// Values given to setvar or command must be literal text, so a variable or mapcar in their
    /// place is refused. A transparent '_appload is still caught.
    /// </summary>
    [Theory]
    [InlineData("RECT 2", "(defun c:RECT\\ 2 (/) (princ))", "name")]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ012345", "(defun c:ABCDEFGHIJKLMNOPQRSTUVWXYZ012345 (/) (princ))", "name")]
    [InlineData("T", "(defun c:OTHER (/) (princ))", "exactly one")]
    [InlineData("T", "(defun c:T (/) (princ)) (princ)", "exactly one")]
    [InlineData("T", "(defun c:T (a /) (princ))", "no arguments")]
    [InlineData("T", "(defun c:T (/) (princ)", "not closed")]
    [InlineData("T", "(defun c:T (/) (princ \"x))", "not closed")]
    [InlineData("T", "(defun c:T (/) ;| (princ)) ", "not closed")]
    [InlineData("T", "(defun c:T (/) (mapcar 'apply '(princ) '((1))))", "apply")]
    [InlineData("T", "(defun c:T (/ f) (setq f (open \"c:/x.txt\" \"w\")) (write-line \"x\" f))", "open")]
    [InlineData("T", "(defun c:T (/) (getenv \"PATH\"))", "getenv")]
    [InlineData("T", "(defun c:T (/) (startapp \"notepad\"))", "startapp")]
    [InlineData("T", "(defun c:T (/) (vla-get-activedocument (vlax-get-acad-object)))", "vla-")]
    [InlineData("T", "(defun c:T (/) (vl-file-delete \"x\"))", "vl- string and list")]
    [InlineData("T", "(defun c:T (/) (defun helper () 1) (helper))", "nested defun")]
    [InlineData("T", "(defun c:T (/) (setvar \"SECURELOAD\" 0))", "SECURELOAD")]
    [InlineData("T", "(defun c:T (/ v) (setq v \"OSMODE\") (setvar v 0))", "name as text")]
    [InlineData("T", "(defun c:T (/) (mapcar 'setvar '(\"FILEDIA\") '(0)))", "called directly")]
    [InlineData("T", "(defun c:T (/ c) (setq c \"_.LINE\") (command c))", "name as text")]
    [InlineData("T", "(defun c:T (/) (command \"'_appload\" \"x.lsp\"))", "APPLOAD")]
    public void RefusedWithTheReason(string name, string lisp, string reason)
    {
        Assert.Contains(reason, Lisp.Check(name, lisp));
    }

    [Theory]
    [InlineData("_.SAVEAS", true)]
    [InlineData("_LINE", false)]
    public void BlockedInToolUsesTheCommandGuardList(string command, bool blocked)
    {
        // SAVEAS is blocked even with its _. prefix, while LINE is not.
        Assert.Equal(blocked, Lisp.BlockedInTool(command));
    }
}

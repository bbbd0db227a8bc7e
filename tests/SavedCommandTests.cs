// The person's saved commands in drawings of the AutoCAD stand-in: proposed through Acad.Tool,
// then saved, listed, loaded, run, guarded and deleted by MyTools as the palette and PluginApp
// call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using AutoCAD.StandIn;
using Ralvenor.Core;
using Ralvenor.Plugin;
using Xunit;

// The files live under Settings.Dir/tools, which the settings tests list too: these names are used
// by no other test, and go again after each test.
[Collection("acad")]
public class SavedCommandTests : IDisposable
{
    const string Plain = "RALVTEST_PLAIN", Guarded = "RALVTEST_GUARDED";
    readonly Document doc = Session.Open(null);
    readonly List<string> calls = new List<string>();

    public SavedCommandTests()
    {
        Acad.Init();
        doc.LispWillStart += (s, e) => calls.Add(e.FirstLine);
    }

    public void Dispose()
    {
        Acad.ShowProposal = null;
        Acad.ShowRefusal = null;
        foreach (var name in new[] { Plain, Guarded })
            if (File.Exists(ToolStore.LispFile(name))) ToolStore.Delete(name);
        Session.Close(doc);
    }

    static Dictionary<string, object> Tool(string name, params object[] args) =>
        (Dictionary<string, object>)Acad.Tool(name, Json.Obj(args));

    static string Line(string name, string tail = "") => "(defun c:" + name + " (/) (command \"_.LINE\" \"0,0\" \"1,1\" \"\"" + tail + "))";

    static Dictionary<string, object> Listed(string name) => Json.Arr(Tool("my_commands"), "commands")
        .Cast<Dictionary<string, object>>().SingleOrDefault(c => (string)c["name"] == name);

    [Fact]
    public void AProposalIsShownThenSavedListedRunAndDeleted()
    {
        string shown = null;
        Acad.ShowProposal = (name, lisp, why) => shown = name + "|" + lisp + "|" + why;
        var first = Tool("propose_command", "name", "c:" + Plain.ToLowerInvariant(), "lisp", Line(Plain), "explanation", " a line ");
        Assert.Equal(Plain + "|" + Line(Plain) + "|a line", shown);
        Assert.Equal((true, false, false), (first["shown"], first["saved"], first["replaces_existing"]));
        Assert.False(File.Exists(ToolStore.LispFile(Plain)));

        // The palette's save button; saved means loaded in the open drawing.
        MyTools.Save(Plain, Line(Plain), "a line");
        Assert.Equal(true, Tool("propose_command", "name", Plain, "lisp", Line(Plain))["replaces_existing"]);
        Assert.Equal("{\"explanation\":\"a line\",\"loads\":true,\"name\":\"RALVTEST_PLAIN\",\"problem\":null}",
            Json.Write(new SortedDictionary<string, object>(Listed(Plain))));
        Session.Idle();
        MyTools.Run(Plain);
        Session.Idle();
        Assert.Contains("(C:" + Plain + ")", calls);

        // Deleted: gone from the list and from the drawing, so its name no longer runs.
        MyTools.Delete(Plain);
        Assert.Null(Listed(Plain));
        Session.Idle();
        calls.Clear();
        Session.Type(Plain);
        Session.Idle();
        Assert.Empty(calls);
    }

    [Theory]
    [InlineData(Plain, "(defun c:" + Plain + " (/) (load \"x.lsp\"))", "load is not allowed")]
    [InlineData("L", "(defun c:L (/) (princ))", "L is already a command")]
    [InlineData("LINE", "(defun c:LINE (/) (princ))", "LINE is already a command")]
    public void ARefusedProposalIsToldToThePersonAndNeverShownForSaving(string name, string lisp, string why)
    {
        string refused = null, shown = null;
        Acad.ShowRefusal = (n, problem) => refused = n + ": " + problem;
        Acad.ShowProposal = (n, l, w) => shown = n;
        var e = Assert.Throws<ToolFailed>(() => Acad.Tool("propose_command", Json.Obj("name", name, "lisp", lisp)));
        Assert.StartsWith("Refused", e.Message);
        Assert.Contains(why, e.Message);
        Assert.StartsWith(name + ": ", refused);
        Assert.Contains(why, refused);
        Assert.Null(shown);
    }

    [Fact]
    public void AtStartSavedCommandsLoadInEveryDrawingAndTheGuardVetoesBlockedCommandsTheyStart()
    {
        // Saved in an earlier session: the start finds it in this drawing and in one opened later.
        ToolStore.Save(Guarded, Line(Guarded, " \"_.QSAVE\""), "");
        MyTools.Init();
        var later = Session.Open(null);
        var vetoes = new List<string>();
        var ran = new List<string>();
        Action<string, string> veto = (tool, command) => vetoes.Add(tool + " " + command);
        ToolGuard.OnVeto += veto;
        try
        {
            foreach (var d in new[] { doc, later })
            {
                d.CommandEnded += (s, e) => ran.Add(e.GlobalCommandName);
                d.CommandCancelled += (s, e) => ran.Add(e.GlobalCommandName + " cancelled");
                Session.Idle();
                d.SendStringToExecute(Guarded + " ", true, false, true);
                Session.Idle();
            }
            // Inside the saved command LINE runs and QSAVE does not; outside it, QSAVE is not the guard's.
            Assert.Equal(new[] { "LINE", "QSAVE cancelled", "LINE", "QSAVE cancelled" }, ran);
            Assert.Equal(new[] { Guarded + " QSAVE", Guarded + " QSAVE" }, vetoes);
            Session.Type("_.QSAVE");
            Session.Idle();
            Assert.Equal("QSAVE", ran.Last());
            Assert.Equal(2, vetoes.Count);
        }
        finally
        {
            ToolGuard.OnVeto -= veto;
            Session.Close(later);
        }
    }
}

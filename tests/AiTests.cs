/*
 * Tests the Ai helpers that run an outside assistant tool for each Provider: the launch Build
 * makes, the readers that turn each tool's streamed JSON lines into AiEvent values, the tests on
 * failure text, the sorting of installer failures, the context text, and adding and removing the
 * Antigravity rule in a settings.json. The Build tests pass fixed paths and port 5123, and Server
 * reads the MCP server back out of each Launch, in the form each tool takes it. The line readers
 * take one line per call. Anything that must last between calls travels in their ref arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralvenor.Core;
using Xunit;

public class AiTests
{
    /// <summary>
    /// Fixed values handed to Ai.Build and Ai.AgyRegister, so the assertions can find them word for
    /// word in what comes back.
    /// </summary>
    const string Exe = @"C:\Program Files\Ralvenor\mcp\Ralvenor.Mcp.exe";
    const string Token = @"C:\Temp\ralvenor-ai-7\token";
    const string Dir = @"C:\Temp\ralvenor-ai-7";

    /// <summary>The MCP server a run starts (program, arguments), as each tool is told it.</summary>
    static Tuple<string, List<string>> Server(Provider p, Launch l)
    {
        if (p == Provider.Claude)
        {
            // Claude gets its server from the JSON text held in ConfigJson, under mcpServers, then
            // ralvenor.
            var server = Json.Get(Json.Parse(l.ConfigJson), "mcpServers", "ralvenor");
            return Tuple.Create(Json.Str(server, "command"), Json.Arr(server, "args").Cast<string>().ToList());
        }
        if (p == Provider.Codex)
        {
            // -c key=value, the value in TOML, which these JSON values are as well.
            var values = l.Args.Where(a => a.StartsWith("mcp_servers.ralvenor.")).ToDictionary(
                a => a.Substring(0, a.IndexOf('=')), a => Json.Parse(a.Substring(a.IndexOf('=') + 1)));
            // The command entry must follow a -c. If it is missing, IndexOf gives -1 and the
            // lookup at -2 throws, so the test fails then too.
            Assert.Equal("-c", l.Args[l.Args.IndexOf("mcp_servers.ralvenor.command=" + Json.Write(Exe)) - 1]);
            return Tuple.Create((string)values["mcp_servers.ralvenor.command"], Json.Arr(values["mcp_servers.ralvenor.args"]).Cast<string>().ToList());
        }
        // Any other provider here is Antigravity, whose server is registered by a separate
        // command. The list starts with mcp add ralvenor, the program is its fourth item, and its
        // arguments are everything after the --.
        var add = Ai.AgyRegister(Exe, 5123, Token);
        Assert.Equal(new[] { "mcp", "add", "ralvenor" }, add.Take(3));
        return Tuple.Create(add[3], add.Skip(add.IndexOf("--") + 1).ToList());
    }

    [Theory]
    [InlineData(Provider.Claude)]
    [InlineData(Provider.Codex)]
    [InlineData(Provider.Antigravity)]
    public void BuildSendsTheRequestOnStdinAndStartsRalvenorMcpWithPortAndTokenFile(Provider p)
    {
        // The request holds a newline, so the test shows it reaches the tool whole on stdin and
        // never as an argument.
        var l = Ai.Build(p, "draw a line\nfrom 0,0", 0, null, false, Exe, 5123, Token, Dir);
        Assert.Equal("draw a line\nfrom 0,0", l.Stdin);
        Assert.DoesNotContain(l.Args, a => a.Contains("draw a line"));
        var server = Server(p, l);
        Assert.Equal(Exe, server.Item1);
        // Every provider must start the same program with the same connect address and token file.
        Assert.Equal(new[] { "--connect", "127.0.0.1:5123", "--token-file", Token }, server.Item2);
        // Claude reads its MCP configuration from a file in the run's folder; the others take it otherwise.
        Assert.Equal(p == Provider.Claude ? Path.Combine(Dir, "mcp.json") : null, l.ConfigPath);
        // Claude's configuration file path must come right after --mcp-config.
        if (p == Provider.Claude) Assert.Equal(l.ConfigPath, l.Args[l.Args.IndexOf("--mcp-config") + 1]);
        // Codex asks for --json output, and the other two pass stream-json somewhere in their
        // arguments.
        Assert.Contains(p == Provider.Codex ? "--json" : "stream-json", l.Args);
    }

    [Theory]
    [InlineData(Provider.Claude, "--resume")]
    [InlineData(Provider.Codex, "resume")]
    [InlineData(Provider.Antigravity, "--conversation")]
    public void BuildResumesTheConversationOnALaterTurnOnly(Provider p, string flag)
    {
        // Turn 0 is a first turn, so the conversation id must be left out even though one is
        // given.
        Assert.DoesNotContain("conv-1", Ai.Build(p, "x", 0, "conv-1", false, Exe, 5123, Token, Dir).Args);
        var args = Ai.Build(p, "x", 2, "conv-1", false, Exe, 5123, Token, Dir).Args;
        // On turn 2 the id must come right after the provider's own flag. For Codex that flag is
        // the bare word resume.
        Assert.Equal("conv-1", args[args.IndexOf(flag) + 1]);
    }

    [Fact]
    public void TheFallbackModelIsClaudesOnly()
    {
        var main = Ai.Build(Provider.Claude, "x", 0, null, false, Exe, 5123, Token, Dir).Args;
        var fallback = Ai.Build(Provider.Claude, "x", 0, null, true, Exe, 5123, Token, Dir).Args;
        // Only the fallback flag differs between the two builds. For Claude it changes the value
        // after --model, and for Codex it changes no argument at all.
        Assert.NotEqual(main[main.IndexOf("--model") + 1], fallback[fallback.IndexOf("--model") + 1]);
        Assert.Equal(Ai.Build(Provider.Codex, "x", 0, null, false, Exe, 5123, Token, Dir).Args,
                     Ai.Build(Provider.Codex, "x", 0, null, true, Exe, 5123, Token, Dir).Args);
    }

    static void Single(List<AiEvent> events, string kind, string value)
    {
        // A null kind means the line must give no event. Otherwise it must give exactly one,
        // matched by its kind's name and its value.
        if (kind == null) { Assert.Empty(events); return; }
        var e = Assert.Single(events);
        Assert.Equal(kind, e.What.ToString());
        Assert.Equal(value, e.Value);
    }

    [Theory]
    [InlineData("{\"type\":\"system\",\"subtype\":\"init\",\"session_id\":\"s-1\",\"tools\":[]}", "Conversation", "s-1", null)]
    [InlineData("{\"type\":\"assistant\",\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"Drawn.\"}]}}", "Said", "Drawn.", null)]
    [InlineData("{\"type\":\"assistant\",\"message\":{\"content\":[{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"mcp__ralvenor__command_line\",\"input\":{\"command\":\"LINE\"}}]}}", "Action", "▸ command_line {\"command\":\"LINE\"}", null)]
    [InlineData("{\"type\":\"user\",\"message\":{\"content\":[{\"type\":\"tool_result\",\"tool_use_id\":\"t1\",\"is_error\":true,\"content\":[{\"type\":\"text\",\"text\":\"no drawing\"}]}]}}", "Error", "no drawing", null)]
    [InlineData("{\"type\":\"result\",\"subtype\":\"success\",\"is_error\":false,\"result\":\"Drawn.\",\"session_id\":\"s-1\"}", "Conversation", "s-1", null)]
    [InlineData("{\"type\":\"result\",\"subtype\":\"success\",\"is_error\":true,\"result\":\"Credit balance is too low\",\"session_id\":\"s-1\"}", "Conversation", "s-1", "Credit balance is too low")]
    [InlineData("{\"type\":\"result\",\"subtype\":\"error_max_turns\",\"is_error\":false}", null, null, "error_max_turns")]
    [InlineData("not json", null, null, null)]
    public void ClaudeLineReadsStreamJson(string line, string kind, string value, string error)
    {
        var events = new List<AiEvent>();
        bool toolRan = false;
        // ClaudeLine returns error text or null. An is_error result still yields the Conversation
        // event and returns its result text. error_max_turns returns the subtype with no event,
        // and a line that is not JSON gives neither an event nor an error.
        Assert.Equal(error, Ai.ClaudeLine(line, events, ref toolRan));
        Single(events, kind, value);
        // toolRan must turn true for a tool call line and stay false for every other kind.
        Assert.Equal(kind == "Action", toolRan);
    }

    [Theory]
    [InlineData("{\"type\":\"thread.started\",\"thread_id\":\"th-1\"}", "Conversation", "th-1")]
    [InlineData("{\"type\":\"item.started\",\"item\":{\"id\":\"item_1\",\"type\":\"mcp_tool_call\",\"server\":\"ralvenor\",\"tool\":\"inspect_drawing\",\"arguments\":{},\"status\":\"in_progress\"}}", "Action", "▸ inspect_drawing")]
    [InlineData("{\"type\":\"item.completed\",\"item\":{\"id\":\"item_2\",\"type\":\"agent_message\",\"text\":\"Done.\"}}", "Said", "Done.")]
    [InlineData("{\"type\":\"item.completed\",\"item\":{\"id\":\"item_1\",\"type\":\"mcp_tool_call\",\"tool\":\"inspect_drawing\",\"status\":\"failed\",\"error\":{\"message\":\"bad token\"}}}", "Error", "bad token")]
    [InlineData("{\"type\":\"turn.failed\",\"error\":{\"message\":\"usage limit reached\"}}", "Error", "usage limit reached")]
    [InlineData("{\"type\":\"turn.completed\",\"usage\":{\"input_tokens\":10}}", null, null)]
    public void CodexLineReadsExecJson(string line, string kind, string value)
    {
        var events = new List<AiEvent>();
        // With empty arguments the action shows only the tool name. turn.completed adds no event.
        Ai.CodexLine(line, events);
        Single(events, kind, value);
    }

    [Theory]
    [InlineData("{\"type\":\"result\",\"status\":\"success\",\"stats\":{}}", null)]
    [InlineData("{\"type\":\"result\",\"status\":\"error\",\"error\":{\"type\":\"quota\",\"message\":\"quota exceeded\"}}", "quota exceeded")]
    public void AgyLineGathersTextPiecesAndReadsStepsAndTheResult(string result, string error)
    {
        // Assistant messages marked delta are pieces of one text. The user's own message gives no
        // event.
        var lines = new[]
        {
            "{\"type\":\"init\",\"session_id\":\"g-1\",\"model\":\"gemini\"}",
            "{\"type\":\"message\",\"role\":\"user\",\"content\":\"draw\"}",
            "{\"type\":\"message\",\"role\":\"assistant\",\"content\":\"Draw\",\"delta\":true}",
            "{\"type\":\"message\",\"role\":\"assistant\",\"content\":\"ing.\",\"delta\":true}",
            "{\"type\":\"tool_use\",\"tool_name\":\"command_line\",\"tool_id\":\"t1\",\"parameters\":{\"command\":\"LINE\"}}",
            "{\"type\":\"tool_result\",\"tool_id\":\"t1\",\"status\":\"error\",\"error\":{\"type\":\"tool\",\"message\":\"no drawing\"}}",
            "{\"type\":\"message\",\"role\":\"assistant\",\"content\":\"Sorry.\",\"delta\":true}",
        };
        var events = new List<AiEvent>();
        string pending = "";
        // Every line before the result returns null. The delta pieces wait in pending until the
        // tool use line, so "Draw" and "ing." come out as one Said event placed before the action.
        foreach (var line in lines) Assert.Null(Ai.AgyLine(line, events, ref pending));
        // An error status returns the error's message and success returns null. In both cases the
        // trailing "Sorry." is emitted as its own Said event, so the events list is the same for
        // both data rows.
        Assert.Equal(error, Ai.AgyLine(result, events, ref pending));
        Assert.Equal(new[] { "Conversation g-1", "Said Drawing.", "Action ▸ command_line {\"command\":\"LINE\"}", "Error no drawing", "Said Sorry." },
                     events.Select(e => e.What + " " + e.Value));
    }

    [Theory]
    [InlineData("Claude Code on Windows requires git-bash (https://git-scm.com/downloads/win).", false, true, false)]
    [InlineData("There's an issue with the selected model (claude-opus-4-1). It may not exist or you may not have access to it.", false, false, true)]
    [InlineData("There's an issue with the selected model (claude-opus-4-1). It may not exist or you may not have access to it.", true, false, false)]
    [InlineData("API Error: 529 {\"type\":\"error\",\"error\":{\"type\":\"overloaded_error\"}}", false, false, false)]
    public void NeedsGitAndShouldRetryReadTheFailure(string why, bool toolRan, bool git, bool retry)
    {
        // Only the git-bash message needs git. The model issue is retried only while no tool has
        // run, and an overloaded API error is never retried.
        Assert.Equal(git, Ai.NeedsGit(why));
        Assert.Equal(retry, Ai.ShouldRetry(why, toolRan));
    }

    [Theory]
    [InlineData(1, "irm : The remote name could not be resolved: 'claude.ai'", Ai.InstallProblem.TemporaryDig)]
    [InlineData(1, "irm : Unable to connect to the remote server", Ai.InstallProblem.Offline)]
    [InlineData(1, "install.ps1 cannot be loaded because running scripts is disabled on this system.", Ai.InstallProblem.Blocked)]
    [InlineData(5, "", Ai.InstallProblem.Denied)]
    [InlineData(112, "", Ai.InstallProblem.NoSpace)]
    [InlineData(1, "Something else went wrong", Ai.InstallProblem.Unknown)]
    public void ProblemReadsTheInstallerFailure(int exit, string output, Ai.InstallProblem expected)
    {
        // With empty output, exit 5 gives Denied and exit 112 gives NoSpace. With exit 1 the
        // output text picks the kind, and text that matches nothing gives Unknown.
        Assert.Equal(expected, Ai.Problem(exit, output));
    }

    [Fact]
    public void ProblemTextSaysEachProblemItsOwnWay()
    {
        var kinds = Enum.GetValues(typeof(Ai.InstallProblem)).Cast<Ai.InstallProblem>().ToList();
        // Each InstallProblem value must get its own text, so a new kind without a message of its
        // own fails here.
        Assert.Equal(kinds.Count, kinds.Select(k => Ai.ProblemText(Provider.Codex, k)).Distinct().Count());
        Assert.Contains("Codex", Ai.ProblemText(Provider.Codex, Ai.InstallProblem.Unknown));
    }

    [Fact]
    public void ContextGivesTheDrawingTheSelectionAndRecentCommands()
    {
        // Twelve objects are selected but only one is described. The line must give both counts
        // and indent the description beneath it.
        var c = Ai.Context("drawing: 3 objects (Line 3)", new List<string> { "{\"handle\":\"1A\"}" }, 12, new List<string> { "LINE", "ERASE" });
        Assert.Contains("drawing: 3 objects (Line 3)\n", c);
        Assert.Contains("selection: 12 objects, the first 1 described\n  {\"handle\":\"1A\"}\n", c);
        Assert.EndsWith("recent commands: LINE, ERASE", c);
        // Empty lists must read as none, not as blank lines.
        var none = Ai.Context("drawing: empty", new List<string>(), 0, new List<string>());
        Assert.Contains("selection: none", none);
        Assert.EndsWith("recent commands: none", none);
    }

    [Fact]
    public void TheAgyRuleIsAddedOnceAndRemovedWithoutTouchingOtherSettings()
    {
        // A fresh folder per run keeps runs apart, and the finally deletes it whatever happens.
        var folder = Path.Combine(Path.GetTempPath(), "ralvenor-agy-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "settings.json");
        const string mine = "{\"model\":\"x\",\"tools\":{\"allowed\":[\"read_file\"]}}";
        try
        {
            // The clean-up at start with nothing to clean makes no file.
            Ai.RemoveAgyRule(file);
            // Removal on a missing file must leave it missing rather than create it.
            Assert.False(File.Exists(file));
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, mine);
            Ai.AllowAgy(file);
            // Allowing twice must add only one entry, so read_file plus the rule make two.
            Ai.AllowAgy(file);
            Assert.Equal(2, Json.Arr(Json.Parse(File.ReadAllText(file)), "tools", "allowed").Count);
            Ai.RemoveAgyRule(file);
            // After removal, the file must parse and rewrite to exactly the text first written,
            // with the model and tools kept.
            Assert.Equal(mine, Json.Write(Json.Parse(File.ReadAllText(file))));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}

/*
 * Tests the MCP side. McpProgram runs Ralvenor.Mcp.exe under mono and talks JSON-RPC to it one
 * line at a time over standard input and output, while a BridgeServer in the test process answers
 * the tool calls it forwards. McpServer is driven directly through HandleLine, CommandGuard's
 * verdicts are checked line by line, and BridgeServer and BridgeClient are checked for tokens,
 * failures and reconnects. Protocol errors come back as JSON-RPC error codes, and tool failures as
 * results with isError set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ralvenor.Core;
using Xunit;

/// <summary>Ralvenor.Mcp.exe started as a user starts it, against the project's own bridge.</summary>
public sealed class McpProgram : IDisposable
{
    /// <summary>
    /// Found one level above the test assembly's folder, under mcp.
    /// </summary>
    public static readonly string Exe = Path.GetFullPath(Path.Combine(
        Path.GetDirectoryName(typeof(McpProgram).Assembly.Location), "..", "mcp", "Ralvenor.Mcp.exe"));

    readonly Process process;

    public McpProgram(params string[] args)
    {
        // Each argument is wrapped in double quotes. Standard error is redirected so End can
        // return what the program wrote there.
        process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        });
        // Each request line must reach the program at once, because Ask waits for its reply right
        // after writing.
        process.StandardInput.AutoFlush = true;
    }

    public static McpProgram Against(BridgeServer bridge, string token = null)
    {
        // The token goes into a fresh temp file as one line. Passing a token other than the
        // bridge's makes the program present a wrong one.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, (token ?? bridge.Token) + "\n");
        return new McpProgram("--connect", "127.0.0.1:" + bridge.Port, "--token-file", file);
    }

    /// <summary>One request line in, the next reply line out, parsed.</summary>
    public object Ask(string line)
    {
        process.StandardInput.WriteLine(line);
        // Exactly one line is read per call, so a request that gets no reply makes Ask fail after
        // 30 seconds. When one write holds several requests, only the first reply is read.
        var read = process.StandardOutput.ReadLineAsync();
        Assert.True(read.Wait(30000), "no reply to " + line);
        return Json.Parse(read.Result);
    }

    public object Call(string tool, Dictionary<string, object> arguments)
    {
        // Every call uses id 1; because Ask reads one reply per request, the ids never need to
        // differ.
        return Ask(Json.Write(Json.Obj("jsonrpc", "2.0", "id", 1, "method", "tools/call",
            "params", Json.Obj("name", tool, "arguments", arguments))));
    }

    /// <summary>Closes stdin and waits: the exit code and what went to stderr.</summary>
    public (int exit, string error) End()
    {
        process.StandardInput.Close();
        // Standard error is read to its end before waiting, so the program cannot block on a full
        // error pipe while the test waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        return (process.ExitCode, error);
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

public class McpProgramTests
{
    [Fact]
    public void AnswersTheProtocolOverStdio()
    {
        // The bridge's tool echoes back the tool name and arguments, so a call can be traced
        // through the program and back.
        using (var bridge = new BridgeServer((tool, args) => Json.Obj("tool", tool, "args", args)))
        using (var mcp = McpProgram.Against(bridge))
        {
            var listed = mcp.Ask("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\"}}");
            Assert.Equal("2024-11-05", Json.Str(listed, "result", "protocolVersion"));
            Assert.Equal(Ralvenor.Core.Version.Text, Json.Str(listed, "result", "serverInfo", "version"));
            // An unknown requested version is answered with the program's own version instead of
            // being refused.
            var unlisted = mcp.Ask("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"1999-01-01\"}}");
            Assert.Equal("2025-06-18", Json.Str(unlisted, "result", "protocolVersion"));

            // A notification writes no line: the next line read is the ping's answer.
            mcp.Ask("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n{\"jsonrpc\":\"2.0\",\"id\":\"p\",\"method\":\"ping\"}");

            // The tool list must keep exactly this set of names, in this order.
            var tools = Json.Arr(mcp.Ask("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/list\"}"), "result", "tools");
            Assert.Equal(new[] { "command_line", "cancel", "inspect_drawing", "query_entities", "get_selection",
                "set_selection", "entity_by_handle", "other_file_inspect", "import_blocks", "import_entities",
                "propose_command", "my_commands" }, tools.Select(t => Json.Str(t, "name")));

            // Standard JSON-RPC codes: -32700 for text that is not JSON, -32600 for an empty
            // batch, which is not a valid request, and -32601 for a method the server does not
            // offer.
            Assert.Equal(-32700.0, Json.Num(mcp.Ask("{\"jsonrpc\":"), "error", "code"));
            Assert.Equal(-32600.0, Json.Num(mcp.Ask("[]"), "error", "code"));
            Assert.Equal(-32601.0, Json.Num(mcp.Ask("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"resources/list\"}"), "error", "code"));

            // A tool call goes over the bridge and comes back as text.
            var called = mcp.Call("entity_by_handle", Json.Obj("handle", "1A"));
            // The tool's answer arrives as JSON text in the first content item, so it is parsed a
            // second time to reach the echoed handle.
            var text = Json.Parse(Json.Str(Json.Arr(called, "result", "content")[0], "text"));
            Assert.Equal("1A", Json.Str(text, "args", "handle"));
            // Closing standard input ends the program with exit code 0.
            Assert.Equal(0, mcp.End().exit);
        }
    }

    [Theory]
    [InlineData("--connect", "127.0.0.1:1", null, "usage")]
    [InlineData("--connect", "127.0.0.1:1", "--token-file", "token file")]
    [InlineData("--connect", "192.0.2.1:1", "--token-file", "this computer only")]
    public void RefusesAWrongStartWithExitCode2(string flag1, string value1, string flag2, string said)
    {
        // Rows: with no --token-file at all, the program prints its usage text. A token file that
        // does not exist gives a token file message. A real file with a non-loopback host is
        // refused as this computer only. Each case exits with code 2.
        var args = new List<string> { flag1, value1 };
        if (flag2 != null)
        {
            args.Add(flag2);
            // The unreadable case names a file that does not exist; the others a real one.
            args.Add(said == "token file" ? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".none") : Path.GetTempFileName());
        }
        using (var mcp = new McpProgram(args.ToArray()))
        {
            var (exit, error) = mcp.End();
            Assert.Equal(2, exit);
            Assert.Contains(said, error);
        }
    }

    [Fact]
    public void AWrongTokenIsAToolErrorSayingBadToken()
    {
        using (var bridge = new BridgeServer((tool, args) => "never"))
        using (var mcp = McpProgram.Against(bridge, new string('0', 48)))
        {
            var answer = mcp.Call("inspect_drawing", Json.Obj());
            Assert.True(Json.Bool(answer, "result", "isError"));
            Assert.Equal("bad token", Json.Str(Json.Arr(answer, "result", "content")[0], "text"));
        }
    }
}

public class McpServerTests
{
    /// <summary>
    /// Builds a fresh McpServer around the given tool function and feeds it one tools/call line,
    /// then parses the reply. No process or bridge is involved.
    /// </summary>
    static object Call(Func<string, Dictionary<string, object>, object> tool, string name, Dictionary<string, object> args)
    {
        var server = new McpServer(tool);
        return Json.Parse(server.HandleLine(Json.Write(Json.Obj("jsonrpc", "2.0", "id", 7, "method", "tools/call",
            "params", Json.Obj("name", name, "arguments", args)))));
    }

    [Theory]
    [InlineData("entity_by_handle", "handle")]
    public void AMissingRequiredArgumentIsInvalidParams(string tool, string missing)
    {
        // Holds every argument any tool might need, so removing one name leaves only that one
        // missing. The tool function throws, which shows that validation rejects the call before
        // the tool runs.
        var args = Json.Obj("handle", "1", "name", "X", "lisp", "(defun c:X ())", "explanation", "x", "path", "/a.dxf", "names", new List<object>());
        args.Remove(missing);
        var answer = Call((t, a) => throw new InvalidOperationException("not reached"), tool, args);
        Assert.Equal(-32602.0, Json.Num(answer, "error", "code"));
        Assert.Contains(missing, Json.Str(answer, "error", "message"));
    }

    [Fact]
    public void ToolFailuresAreIsErrorResultsAndUnknownToolsInvalidParams()
    {
        // A ToolFailed message is passed through as it is.
        var failed = Call((t, a) => throw new ToolFailed("no drawing"), "cancel", Json.Obj());
        Assert.True(Json.Bool(failed, "result", "isError"));
        Assert.Equal("no drawing", Json.Str(Json.Arr(failed, "result", "content")[0], "text"));

        var crashed = Call((t, a) => throw new InvalidOperationException("boom"), "cancel", Json.Obj());
        // Any other exception shows its type name before its message.
        Assert.Equal("InvalidOperationException: boom", Json.Str(Json.Arr(crashed, "result", "content")[0], "text"));

        // An unknown tool name is an invalid-params error, not an isError result.
        Assert.Equal(-32602.0, Json.Num(Call((t, a) => null, "format_disk", Json.Obj()), "error", "code"));
    }

    [Fact]
    public void ABatchAnswersItsRequestsOnlyAndAClientReplyGetsNothing()
    {
        var server = new McpServer((t, a) => null);
        // The batch holds a ping, a notification and a bare number. The notification gets no
        // reply, so two replies come back: the ping's result and an invalid-request error for 5.
        var replies = Json.Arr(Json.Parse(server.HandleLine(
            "[{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"},{\"jsonrpc\":\"2.0\",\"method\":\"notifications/x\"},5]")));
        Assert.Equal(2, replies.Count);
        Assert.Equal(-32600.0, Json.Num(replies[1], "error", "code"));
        // A line carrying a result instead of a method is a reply from the client, and HandleLine
        // returns null for it.
        Assert.Null(server.HandleLine("{\"jsonrpc\":\"2.0\",\"id\":9,\"result\":{}}"));
        // A batch made only of notifications also returns null, yet the initialized notification
        // inside it still sets Initialized.
        Assert.Null(server.HandleLine("[{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}]"));
        Assert.True(server.Initialized);
    }
}

public class CommandGuardTests
{
    /// <summary>
    /// Ok lines come back with no reason, while Confirm and Deny must give one. SAVE as an argument
    /// denies the line, as does a transparent prefix on SAVEAS. handent inside parentheses passes,
    /// but arithmetic asks for confirmation, as does a ! variable. A command nested in an
    /// expression, a bare expression and an embedded newline are denied, while one trailing line
    /// end is allowed.
    /// </summary>
    [Theory]
    [InlineData("LINE 0,0 10,10", Verdict.Ok)]
    [InlineData("_.LINE 0,0 SAVE", Verdict.Deny)]
    [InlineData("'-saveas", Verdict.Deny)]
    [InlineData("ERASE (handent \"2A\")", Verdict.Ok)]
    [InlineData("CIRCLE 0,0 (* 2 3)", Verdict.Confirm)]
    [InlineData("!x", Verdict.Confirm)]
    [InlineData("CIRCLE 0,0 ( command \"x\")", Verdict.Deny)]
    [InlineData("(+ 1 2)", Verdict.Deny)]
    [InlineData("LINE\n0,0", Verdict.Deny)]
    [InlineData("LINE 0,0\r\n", Verdict.Ok)]
    public void JudgesEachLine(string line, Verdict expected)
    {
        Assert.Equal(expected, CommandGuard.Check(line, out string why));
        Assert.Equal(expected == Verdict.Ok, why == null);
    }
}

public class BridgeTests
{
    [Fact]
    public void AnswersBadRequestsBadTokensAndBothKindsOfFailure()
    {
        // The tool refuses with ToolFailed, crashes with ArgumentException, or returns the n
        // argument, so each reply shape can be reached.
        using (var bridge = new BridgeServer((tool, args) =>
        {
            if (tool == "refuse") throw new ToolFailed("not here");
            if (tool == "crash") throw new ArgumentException("bad");
            return Json.Get(args, "n");
        }))
        {
            // ask sends a well-formed request with the bridge's own token and n set to 3.
            Func<string, Dictionary<string, object>> ask = tool => bridge.Answer(Json.Write(Json.Obj("token", bridge.Token, "tool", tool, "args", Json.Obj("n", 3))));
            // Text that is not JSON, and a request without a tool, are bad requests. A request
            // with no token is refused as bad token even though it names a tool.
            Assert.Equal("bad request", Json.Str(bridge.Answer("not json"), "error"));
            Assert.Equal("bad request", Json.Str(bridge.Answer(Json.Write(Json.Obj("token", bridge.Token))), "error"));
            Assert.Equal("bad token", Json.Str(bridge.Answer(Json.Write(Json.Obj("tool", "x"))), "error"));
            // Json.Num reads the returned n as the double 3.0.
            Assert.Equal(3.0, Json.Num(ask("echo"), "result"));
            Assert.Equal("not here", Json.Str(ask("refuse"), "error"));
            Assert.Equal("ArgumentException: bad", Json.Str(ask("crash"), "error"));
        }
    }

    [Fact]
    public void ABadTokenClosesTheConnection()
    {
        using (var bridge = new BridgeServer((tool, args) => 1))
        using (var tcp = new TcpClient())
        {
            tcp.Connect(IPAddress.Loopback, bridge.Port);
            var stream = tcp.GetStream();
            var writer = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
            var reader = new StreamReader(stream);
            // Raw protocol: one JSON request per line, with a token field. The bridge answers bad
            // token and then closes, so the next read reaches the end of the stream and returns
            // null.
            writer.WriteLine("{\"token\":\"x\",\"tool\":\"a\"}");
            Assert.Equal("bad token", Json.Str(Json.Parse(reader.ReadLine()), "error"));
            Assert.Null(reader.ReadLine());
        }
    }

    /// <summary>
    /// command_line makes one connection, while inspect_drawing makes two: a first try and one
    /// retry.
    /// </summary>
    [Theory]
    [InlineData("command_line", 1)]
    [InlineData("inspect_drawing", 2)]
    public void ABrokenConnectionIsTriedAgainOnlyForReads(string tool, int connections)
    {
        // A host that reads one request on each connection and hangs up without answering.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint below.
        listener.Start();
        // Incremented from the listener thread, hence Interlocked.
        int seen = 0;
        var host = new Thread(() =>
        {
            try
            {
                while (true)
                    using (var c = listener.AcceptTcpClient())
                    {
                        new StreamReader(c.GetStream()).ReadLine();
                        Interlocked.Increment(ref seen);
                    }
            }
            catch (SocketException) { }
        }) { IsBackground = true };
        // A background thread, so it never keeps the test process alive. Stop in the finally block
        // makes AcceptTcpClient throw SocketException, which ends the loop.
        host.Start();
        try
        {
            var client = new BridgeClient("localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port, "t");
            // Every connection is closed without a reply, so the call fails with the not-reachable
            // message.
            var failed = Assert.Throws<ToolFailed>(() => client.Call(tool, Json.Obj()));
            Assert.StartsWith("AutoCAD is not reachable", failed.Message);
            // Gives the listener thread time to count the last connection before the check.
            Thread.Sleep(200);
            Assert.Equal(connections, seen);
        }
        finally { listener.Stop(); }
    }
}

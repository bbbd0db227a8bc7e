// Ralvenor.Mcp.exe driving a drawing open in the AutoCAD stand-in's host, both started as the
// README starts them, and the host's commands that show an address.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ralvenor.Core;
using Ralvenor.Plugin;
using Xunit;

/// <summary>
/// Runs the real MCP program against the host with the plug-in loaded, each as its own process, and
/// checks two things: that every tool reaches the open drawing, and that the host's feedback and
/// vendor commands print their addresses. The host starts first. It prints a bridge address and
/// writes a token file, and only then can McpProgram connect with both. Tool replies are checked
/// through Answer, Refusal and Handles. Host output is matched one line at a time with Host.Next,
/// so expectations must follow the order the host prints. The settings collection keeps these tests
/// from running alongside other tests in that collection.
/// </summary>
[Collection("settings")]
public class EndToEndTests : IDisposable
{
    /// <summary>
    /// Name of the LISP command saved into ToolStore during the first test. Dispose removes the
    /// file ToolStore.LispFile gives for it and the same path with a .txt extension, so the store
    /// is left as it was found.
    /// </summary>
    const string Saved = "RalvenorTestEnd";

    /// <summary>
    /// Walls on WALLS (a line 100 and a closed 10 x 8 polyline 101), a circle 102 at 5,4 and a
    /// DOOR block 103 at 2,0 whose NO is 7: DXF groups, code and value, split by |.
    /// </summary>
    const string Drawing = "0|SECTION|2|HEADER|9|$INSUNITS|70|4|0|ENDSEC|0|SECTION|2|TABLES|0|TABLE|2|LAYER|0|LAYER|2|WALLS|62|1|0|ENDTAB|0|ENDSEC"
        + "|0|SECTION|2|BLOCKS|0|BLOCK|2|DOOR|0|LINE|10|0|20|0|11|0.9|21|0|0|ATTDEF|10|0|20|0.2|40|0.2|1|?|2|NO|0|ENDBLK|0|ENDSEC"
        + "|0|SECTION|2|ENTITIES|0|LINE|5|100|8|WALLS|10|0|20|0|11|10|21|0"
        + "|0|LWPOLYLINE|5|101|8|WALLS|70|1|10|0|20|0|10|10|20|0|10|10|20|8|10|0|20|8|0|CIRCLE|5|102|10|5|20|4|40|1.5"
        + "|0|INSERT|5|103|8|DOORS|66|1|2|DOOR|10|2|20|0|0|ATTRIB|5|104|8|DOORS|10|2|20|0.2|40|0.2|1|7|2|NO|0|SEQEND|0|ENDSEC|0|EOF";

    /// <summary>The other drawing: blocks TABLE and DOOR, a table and a circle on FURNITURE, a text.</summary>
    const string Other = "0|SECTION|2|HEADER|9|$INSUNITS|70|4|0|ENDSEC|0|SECTION|2|BLOCKS"
        + "|0|BLOCK|2|TABLE|0|LINE|10|0|20|0|11|1.2|21|0.8|0|ENDBLK|0|BLOCK|2|DOOR|0|LINE|10|0|20|0|11|1|21|0|0|ENDBLK|0|ENDSEC"
        + "|0|SECTION|2|ENTITIES|0|INSERT|8|FURNITURE|2|TABLE|10|3|20|3|0|CIRCLE|8|FURNITURE|10|6|20|3.4|40|0.3"
        + "|0|TEXT|10|3|20|5|40|0.3|1|Kitchen|0|ENDSEC|0|EOF";

    /// <summary>
    /// A fresh directory under the temp folder for each test, since xUnit makes a new instance per
    /// test. The GUID keeps runs apart, and Dispose deletes the directory recursively.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ralvenor-e2e-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
        // Both files are deleted even when a test never saved them, because File.Delete does
        // nothing for a path that does not exist.
        foreach (string file in new[] { ToolStore.LispFile(Saved), Path.ChangeExtension(ToolStore.LispFile(Saved), ".txt") })
            File.Delete(file);
    }

    string Write(string name, string groups)
    {
        string path = Path.Combine(dir, name);
        // Turns the |-separated groups into the one-item-per-line layout of a DXF file, ending
        // with a newline. For example, 0|EOF becomes two lines, 0 and EOF.
        File.WriteAllText(path, string.Join("\n", groups.Split('|')) + "\n");
        return path;
    }

    /// <summary>The stand-in AutoCAD with the plug-in: lines typed in, what it prints read a line at a time.</summary>
    sealed class Host : IDisposable
    {
        /// <summary>
        /// Resolved from the test assembly's folder, one level up and then into plugin, so the
        /// tests find the host relative to wherever the build output lands.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(Host).Assembly.Location), "..", "plugin", "AutoCAD.Host.exe"));

        readonly Process process;
        /// <summary>
        /// Filled from the output event on another thread and drained by Next. It is marked
        /// complete when output ends, so a waiting Next fails at once instead of sitting out its
        /// timeout.
        /// </summary>
        readonly BlockingCollection<string> printed = new BlockingCollection<string>();

        public Host(params string[] args)
        {
            // The runner has a display of its own under xvfb-run; without one the host gets one.
            bool display = Environment.GetEnvironmentVariable("DISPLAY") != null;
            // Every argument is wrapped in double quotes so a path with spaces stays one argument.
            // Quotes inside an argument are not escaped.
            string line = string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\""));
            // With a display, the host runs under mono directly. Without one, it runs inside
            // xvfb-run, whose -a option picks a free server number.
            process = Process.Start(new ProcessStartInfo(display ? "mono" : "xvfb-run", (display ? "" : "-a mono ") + line)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            });
            // Each typed line must reach the host at once, because the test then waits for what
            // the host prints in response.
            process.StandardInput.AutoFlush = true;
            // A null Data marks the end of the output stream.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) printed.Add(e.Data); else printed.CompleteAdding(); };
            process.BeginOutputReadLine();
        }

        public void Type(string line) => process.StandardInput.WriteLine(line);

        /// <summary>The next line printed that starts with start; the lines before it are passed over.</summary>
        public string Next(string start)
        {
            // Each line may take up to 30 seconds to arrive. Lines that do not match are consumed,
            // so a later Next can no longer see them.
            while (printed.TryTake(out string line, 30000))
                if (line.StartsWith(start)) return line;
            throw new InvalidOperationException("the host printed no line starting \"" + start + "\"");
        }

        /// <summary>The input ends, as when the person closes AutoCAD: the exit code.</summary>
        public int End()
        {
            // Closing standard input is the host's signal to shut down. The caller then checks the
            // exit code.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(30000));
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process exits between the check and the
            // call, and that case needs nothing more.
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>
    /// A successful tool call carries its answer as JSON text in the first content item. Text
    /// checks that the reply was not an error, and that text is then parsed back into objects.
    /// </summary>
    static object Answer(McpProgram mcp, string tool, params object[] args) =>
        Json.Parse(Text(mcp.Call(tool, Json.Obj(args)), false));

    /// <summary>
    /// For calls expected to fail: the call must have isError true, and the first content text is
    /// returned as it is.
    /// </summary>
    static string Refusal(McpProgram mcp, string tool, params object[] args) => Text(mcp.Call(tool, Json.Obj(args)), true);

    static string Text(object reply, bool isError)
    {
        // The isError check comes first, so a wrong outcome fails here on the mismatch rather than
        // later on the text.
        Assert.Equal(isError, Json.Bool(reply, "result", "isError"));
        return Json.Str(Json.Arr(reply, "result", "content")[0], "text");
    }

    /// <summary>
    /// Handles in the order the tool returned them, joined by commas; for example, 100,101 for the
    /// two walls.
    /// </summary>
    static string Handles(object answer) => string.Join(",", Json.Arr(answer, "entities").Select(e => Json.Str(e, "handle")));

    [Fact]
    public void EveryToolReachesTheOpenDrawing()
    {
        // The host opens the drawing. The other drawing is only named through --allow, which is
        // what lets the other_file and import tools read it. The token path is where the host
        // writes its token and where McpProgram reads it.
        string drawing = Write("plan.dxf", Drawing), other = Write("other.dxf", Other), token = Path.Combine(dir, "token");
        // Saved so that my_commands later finds this command and reports that it loads.
        ToolStore.Save(Saved, "(defun c:" + Saved + " (/) (princ))", "x");
        using (var host = new Host(drawing, "--bridge", token, "--allow", other))
        {
            // The host announces its bridge on a line starting with "bridge ". The rest of that
            // line is the address McpProgram connects to.
            string bridge = host.Next("bridge ").Substring("bridge ".Length);
            using (var mcp = new McpProgram("--connect", bridge, "--token-file", token))
            {
                var hello = mcp.Ask("{\"jsonrpc\":\"2.0\",\"id\":0,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}");
                Assert.Equal("2025-06-18", Json.Str(hello, "result", "protocolVersion"));

                var inspected = Answer(mcp, "inspect_drawing");
                Assert.Equal(drawing, Json.Str(inspected, "drawing"));
                // Expected: one entity of each type, units reported as mm, and extents spanning
                // the polyline's corners 0,0 and 10,8. Those extents also contain the line, the
                // circle (3.5 to 6.5 by 2.5 to 5.5) and the door.
                Assert.Equal("{\"CIRCLE\":1,\"INSERT\":1,\"LINE\":1,\"LWPOLYLINE\":1}|mm|[[0,0],[10,8]]", Json.Write(Json.Get(inspected, "by_type"))
                    + "|" + Json.Str(inspected, "units") + "|" + Json.Write(Json.Get(inspected, "extents")));

                // The layer is matched regardless of case, so walls finds the entities on WALLS.
                Assert.Equal("100,101", Handles(Answer(mcp, "query_entities", "layer", "walls")));
                // The window from 1.5,-0.5 to 3,0.5 holds neither wall wholly, yet both come back:
                // it crosses the line and the polyline's bottom edge at y 0. The door's point 2,0
                // lies inside the window, and the circle at 5,4 does not.
                Assert.Equal("100,101,103", Handles(Answer(mcp, "query_entities", "window", Json.Parse("[[1.5,-0.5],[3,0.5]]"))));
                // FFF names no entity and is left out instead of failing the call.
                Assert.Equal("103", Handles(Answer(mcp, "query_entities", "handles", new List<object> { "103", "FFF" })));
                // With offset 1 and limit 2, count is all four entities and returned is the two on
                // this page. The first entity, 100, is skipped.
                var page = Answer(mcp, "query_entities", "offset", 1, "limit", 2);
                Assert.Equal("4|2|101,102", Json.Num(page, "count") + "|" + Json.Num(page, "returned") + "|" + Handles(page));

                var door = Answer(mcp, "entity_by_handle", "handle", "103");
                // The door reports its insertion point and its attribute NO, with the value 7 as
                // text.
                Assert.Equal("DOOR|[2,0]|{\"NO\":\"7\"}", Json.Str(door, "name") + "|" + Json.Write(Json.Get(door, "position")) + "|" + Json.Write(Json.Get(door, "attributes")));
                // XYZ is refused as not a handle, with the value quoted, while FFF above was
                // merely not found.
                Assert.Equal("Not a handle: \"XYZ\"", Refusal(mcp, "entity_by_handle", "handle", "XYZ"));

                // selected counts the handles that were set, and get_selection then returns the
                // same two.
                Assert.Equal(2.0, Json.Num(Answer(mcp, "set_selection", "handles", new List<object> { "100", "102" }), "selected"));
                Assert.Equal("100,102", Handles(Answer(mcp, "get_selection")));

                // A plain command line is run in the host, which echoes it as Command: LINE. No
                // command is left active afterwards, so active_command is empty.
                var line = Answer(mcp, "command_line", "text", "LINE 0,0 10,10");
                Assert.Equal("[\"LINE\"]|", Json.Write(Json.Get(line, "commands")) + "|" + Json.Str(line, "active_command"));
                Assert.Equal("Command: LINE", host.Next("Command: "));
                // _.SHELL is denied outright despite its prefix.
                Assert.Contains("SHELL is not allowed", Refusal(mcp, "command_line", "text", "_.SHELL"));
                // An expression in the line needs the person's approval. The host prints its
                // confirm prompt with the answer no, so the tool reports the line as not approved.
                Assert.Contains("did not approve", Refusal(mcp, "command_line", "text", "CIRCLE 0,0 (* 2 3)"));
                Assert.Equal("confirm: CIRCLE 0,0 (* 2 3) -> no", host.Next("confirm: "));
                // cancel leaves no active command.
                Assert.Equal("", Json.Str(Answer(mcp, "cancel"), "active_command"));

                // The allowed file's block names come back in file order, along with its text
                // strings.
                var read = Answer(mcp, "other_file_inspect", "path", other);
                Assert.Equal("TABLE,DOOR|[\"Kitchen\"]", string.Join(",", Json.Arr(read, "blocks").Select(b => Json.Str(b, "name"))) + "|" + Json.Write(Json.Get(read, "texts")));
                // The open drawing was not named with --allow, so it is refused here.
                Assert.StartsWith("Only a drawing the person named", Refusal(mcp, "other_file_inspect", "path", drawing));
                // Of the three names, TABLE is new and is imported. DOOR already exists in the
                // open drawing and lands in kept. SOFA is in neither file.
                var blocks = Answer(mcp, "import_blocks", "path", other, "names", new List<object> { "TABLE", "DOOR", "SOFA" });
                Assert.Equal("[\"TABLE\"]|[\"DOOR\"]|[\"SOFA\"]", string.Join("|", new[] { "imported", "kept", "missing" }.Select(k => Json.Write(Json.Get(blocks, k)))));
                // The handles given to the copies must be exactly those found on FURNITURE
                // afterwards, in the same order: the table insert, then the circle. The text,
                // which is not on that layer, stays behind.
                var copied = Json.Arr(Answer(mcp, "import_entities", "path", other, "layers", new List<object> { "FURNITURE" }), "handles");
                var arrived = Answer(mcp, "query_entities", "layer", "FURNITURE");
                Assert.Equal(string.Join(",", copied), Handles(arrived));
                Assert.Equal("INSERT,CIRCLE", string.Join(",", Json.Arr(arrived, "entities").Select(e => Json.Str(e, "type"))));

                // A proposed command is shown to the person. The host prints its name in upper
                // case, followed by the explanation.
                var proposed = Answer(mcp, "propose_command", "name", "ZoomAround", "lisp", "(defun c:ZoomAround (/) (command \"_.ZOOM\" \"_E\"))", "explanation", "x");
                Assert.True(Json.Bool(proposed, "shown"));
                Assert.Equal("proposal: ZOOMAROUND: x", host.Next("proposal: "));
                // The command saved at the start must appear exactly once, under its upper-case
                // name, and be reported as loading.
                var mine = Json.Arr(Answer(mcp, "my_commands"), "commands").Single(c => Json.Str(c, "name") == Saved.ToUpperInvariant());
                Assert.True(Json.Bool(mine, "loads"));

                // A token file holding a value other than the host's. The host refuses that
                // client, and the refusal arrives as a bad token tool error.
                File.WriteAllText(token + ".wrong", new string('0', 48));
                using (var stranger = new McpProgram("--connect", bridge, "--token-file", token + ".wrong"))
                    Assert.Equal("bad token", Refusal(stranger, "inspect_drawing"));
                // After the host exits, the still-running MCP program answers tool calls with a
                // not-reachable error instead of exiting.
                Assert.Equal(0, host.End());
                Assert.StartsWith("AutoCAD is not reachable", Refusal(mcp, "inspect_drawing"));
            }
        }
    }

    [Fact]
    public void FeedbackAndTheVendorsSiteShowTheirAddress()
    {
        // Started with no drawing and no bridge, only to run the two commands typed into it.
        using (var host = new Host())
        {
            // No browser opens here, so each command tells its address in a message.
            host.Type("RALVENOR_FEEDBACK");
            // The feedback command's message must end with a space and the address Api.FeedbackUrl
            // gives for this host and version.
            Assert.EndsWith(" " + Api.FeedbackUrl("autocad", PluginApp.AcadVersion), host.Next("message: "));
            host.Type("RALVENOR_ELVABEX");
            Assert.Contains(" https://office-tools.example/?", host.Next("message: "));
            Assert.Equal(0, host.End());
        }
    }
}

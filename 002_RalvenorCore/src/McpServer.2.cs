using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvenor.Core
{
    /// <summary>
    /// Model-context-protocol front end: newline-delimited JSON-RPC 2.0, protocol version
    /// 2025-06-18, answering with the version the client asks for when it is one we serve.
    ///
    /// The server itself is platform free: it parses the protocol and advertises the tools, the
    /// host implements each one (AutoCAD: inspect, query, entity, and the selection) or refuses.
    /// </summary>
    public class McpServer
    {
        public const string ProtocolVersion = "2025-06-18";
        /// <summary>
        /// Versions accepted from a client's initialize request; any other requested version is
        /// answered with ProtocolVersion instead.
        /// </summary>
        static readonly string[] Supported = { ProtocolVersion, "2025-03-26", "2024-11-05" };
        /// <summary>
        /// Standard JSON-RPC 2.0 error codes; they are sent as doubles because the JSON writer
        /// carries numbers as double.
        /// </summary>
        const int
            ParseError = -32700,
            InvalidRequest = -32600,
            MethodNotFound = -32601,
            InvalidParams = -32602;

        const string Instructions =
            "ParametriCAD for AutoCAD: drives the AutoCAD drawing open on this computer. " +
            "command_line types at the AutoCAD command line like a user (command-line forms: " +
            "-LAYER, -INSERT, -HATCH; no dialogs). Read the drawing with inspect_drawing, " +
            "query_entities, entity_by_handle and get_selection; select with set_selection.";

        /// <summary>
        /// Host callback taking the tool name and its arguments; what it returns becomes the text
        /// content, and a throw becomes an isError result, not a protocol error.
        /// </summary>
        readonly Func<string, Dictionary<string, object>, object> call;
        /// <summary>
        /// Set only by the notifications/initialized notification; nothing here refuses calls made
        /// before it.
        /// </summary>
        public bool Initialized { get; private set; }

        public McpServer(Func<string, Dictionary<string, object>, object> call) { this.call = call; }

        static object Prop(string type, string description) =>
            Json.Obj("type", type, "description", description);

        static object Schema(Dictionary<string, object> props, params string[] required)
        {
            var schema = Json.Obj("type", "object", "properties", props);
            // An empty required list is left out of the schema, so tools/call only checks names
            // actually listed.
            if (required.Length > 0) schema["required"] = required.Cast<object>().ToList();
            return schema;
        }

        /// <summary>The tools the host can serve right now — the answer to tools/list.</summary>
        public static List<object> Tools()
        {
            var handles = Json.Obj("type", "array", "items", Json.Obj("type", "string"),
                "description", "Entity handles (hex), e.g. [\"1A3\"]");
            var window = Json.Obj("type", "array",
                "description", "[[x0,y0],[x1,y1]]: objects whose extents touch this window",
                "items", Json.Obj("type", "array", "items", Json.Obj("type", "number")));

            var tools = new List<object>();

            tools.Add(Json.Obj("name", "command_line",
                "description",
                "Type one line at the AutoCAD command line, exactly as a user would, then Enter. " +
                "Starts commands by name or alias (LINE, L, CIRCLE, PLINE, RECTANG, MOVE, TRIM, " +
                "OFFSET, -LAYER, ZOOM…) and answers the active prompt: points x,y, relative @dx,dy, " +
                "polar @dist<angle, keywords; spaces act as Enter, empty text = Enter. Use " +
                "command-line forms (-LAYER, -INSERT, -HATCH), not dialogs. Select by handle with " +
                "(handent \"1A\") at a Select objects prompt. Returns the command still active (if " +
                "any), its last prompt, and the handles added / counts erased and changed. Each " +
                "command is one UNDO step for the person.",
                "inputSchema", Schema(
                    Json.Obj("text", Prop("string", "The line to type")), "text")));

            tools.Add(Json.Obj("name", "cancel",
                "description", "Press Escape twice: cancel the running command.",
                "inputSchema", Schema(Json.Obj())));

            tools.Add(Json.Obj("name", "inspect_drawing",
                "description", "Summary of the active drawing: object counts by type and layer, " +
                               "layers (colour, on/off, frozen, locked), current layer, extents, " +
                               "units (INSUNITS), the selection and the person's recent commands.",
                "inputSchema", Schema(Json.Obj())));

            tools.Add(Json.Obj("name", "query_entities",
                "description", "Objects in the current space filtered by type (DXF name: LINE, " +
                               "CIRCLE, ARC, LWPOLYLINE, TEXT, MTEXT, INSERT…), layer, handles and/or " +
                               "window. Returns count (all matches), returned (this page) and " +
                               "entities with handle, type, layer, colour and geometry. Page with " +
                               "offset and limit (default 200).",
                "inputSchema", Schema(Json.Obj(
                    "type", Prop("string", "DXF type name"),
                    "layer", Prop("string", "Layer name"),
                    "handles", handles,
                    "window", window,
                    "offset", Prop("integer", "Skip this many"),
                    "limit", Prop("integer", "At most this many (max 1000)")
                ))));

            tools.Add(Json.Obj("name", "get_selection",
                "description", "The objects the person has selected now (handles and geometry).",
                "inputSchema", Schema(Json.Obj())));

            tools.Add(Json.Obj("name", "set_selection",
                "description", "Select objects by handle (the person sees them highlighted; the " +
                               "next command that asks to select objects uses them). handles:[] clears.",
                "inputSchema", Schema(Json.Obj("handles", handles), "handles")));

            tools.Add(Json.Obj("name", "entity_by_handle",
                "description", "One object in full: type, layer, colour, linetype, lineweight, " +
                               "geometry and extents.",
                "inputSchema", Schema(Json.Obj(
                    "handle", Prop("string", "Entity handle (hex)")), "handle")));

            return tools;
        }

        /// <summary>
        /// The id is echoed as received, null included, so string and numeric ids keep their type.
        /// </summary>
        static Dictionary<string, object> Response(object id, object result) =>
            Json.Obj("jsonrpc", "2.0", "id", id, "result", result);

        static Dictionary<string, object> Error(object id, int code, string m) =>
            Json.Obj("jsonrpc", "2.0", "id", id, "error", Json.Obj("code", (double)code, "message", m));

        /// <summary>
        /// A string result is sent as is; anything else is serialised to JSON text first.
        /// </summary>
        public static object Text(object v) => Json.Obj(
            "content", new List<object> { Json.Obj("type", "text", "text", v as string ?? Json.Write(v)) });
        /// <summary>
        /// A tool failure is a successful JSON-RPC response whose content carries isError, so the
        /// model can read the message.
        /// </summary>
        public static object ErrText(string m) => Json.Obj(
            "content", new List<object> { Json.Obj("type", "text", "text", m) }, "isError", true);

        /// <summary>One inbound line → one response line, or null for notifications.</summary>
        public string HandleLine(string line)
        {
            // Blank lines are ignored with no reply, so stray newlines between messages cost
            // nothing.
            line = (line ?? "").Trim();
            if (line.Length == 0) return null;

            object msg;
            // Only FormatException is mapped to a parse error; anything else the parser throws
            // leaves this method.
            try { msg = Json.Parse(line); }
            catch (FormatException e) { return Json.Write(Error(null, ParseError, "parse error: " + e.Message)); }

            if (msg is List<object> batch)
            {
                // An empty array is one error response, not a batch with nothing to answer.
                if (batch.Count == 0) return Json.Write(Error(null, InvalidRequest, "empty batch"));
                var responses = batch.Select(Handle).Where(r => r != null).ToList();
                // A batch made only of notifications and responses produces no output line at all.
                return responses.Count > 0 ? Json.Write(responses) : null;
            }
            var one = Handle(msg);
            return one == null ? null : Json.Write(one);
        }

        public object Handle(object msg)
        {
            if (!(msg is Dictionary<string, object> obj))
                return Error(null, InvalidRequest, "message must be an object");

            // A present id with a null value still makes this a request, which is why ContainsKey
            // decides and not the value.
            obj.TryGetValue("id", out var id);
            bool isRequest = obj.ContainsKey("id");
            string method = Json.Str(obj, "method");

            if (method == null)
            {
                // Responses to anything we might have sent are dropped silently; answering them
                // would start a loop.
                if (obj.ContainsKey("result") || obj.ContainsKey("error")) return null; // a response, nothing to answer
                return Error(id, InvalidRequest, "missing `method`");
            }

            if (!isRequest)
            {
                // Unknown notifications are accepted and ignored as well.
                if (method == "notifications/initialized") Initialized = true;
                return null; // notifications are never answered
            }

            // Missing or non-object params are treated as empty, so methods that read nothing from
            // them still succeed.
            var p = Json.Get(obj, "params") as Dictionary<string, object>
                    ?? new Dictionary<string, object>();

            switch (method)
            {
                case "initialize":
                {
                    string requested = Json.Str(p, "protocolVersion");
                    return Response(id, Json.Obj(
                        "protocolVersion", Array.IndexOf(Supported, requested) >= 0
                            ? requested : ProtocolVersion,
                        "capabilities", Json.Obj("tools", Json.Obj("listChanged", false)),
                        "serverInfo", Json.Obj(
                            "name", "ralvenor", "title", "ParametriCAD for AutoCAD",
                            "version", Version.Text),
                        "instructions", Instructions));
                }
                case "ping":
                    return Response(id, Json.Obj());
                case "tools/list":
                    return Response(id, Json.Obj("tools", Tools()));
                case "tools/call":
                {
                    string name = Json.Str(p, "name");
                    if (name == null) return Error(id, InvalidParams, "missing tool `name`");
                    // The tool list is rebuilt on every call, so validation always uses the same
                    // schemas tools/list advertises.
                    var tool = Tools().Cast<Dictionary<string, object>>().FirstOrDefault(t => (string)t["name"] == name);
                    if (tool == null) return Error(id, InvalidParams, "unknown tool `" + name + "`");

                    // Non-object arguments are treated as empty, which then fails the required
                    // check for tools that have one.
                    var args = Json.Get(p, "arguments") as Dictionary<string, object>
                               ?? new Dictionary<string, object>();
                    // An MCP tool takes the arguments its schema lists, required ones
                    // included, and a call without them is an error in its argument list.
                    foreach (object required in Json.Arr(tool, "inputSchema", "required")
                                                ?? new List<object>())
                        if (!args.ContainsKey((string)required))
                            return Error(id, InvalidParams,
                                "`" + name + "` needs `" + required + "`");

                    // ToolFailed keeps its message alone; any other exception is prefixed with its
                    // type name so the model can tell crashes from refusals.
                    try { return Response(id, Text(call(name, args))); }
                    catch (ToolFailed e) { return Response(id, ErrText(e.Message)); }
                    catch (Exception e) { return Response(id, ErrText(e.GetType().Name + ": " + e.Message)); }
                }
                default:
                    return Error(id, MethodNotFound, "method `" + method + "` not found");
            }
        }
    }
}

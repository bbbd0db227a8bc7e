using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ralvenor.Core
{
    /// <summary>What Detect found about one assistant tool on this computer.</summary>
    public sealed class ToolStatus
    {
        public bool Installed;
        public string Version;
        public bool SignedIn;
        public string Email;
        public string Plan;
    }

    /// <summary>A maker's own installer: who makes the tool, their terms, the script and its environment.</summary>
    public sealed class Installer
    {
        public string Maker;
        public string Terms;
        public string Url;
        public IDictionary<string, string> Env;
    }

    /// <summary>
    /// One run of a tool: its arguments, the request for its standard input, and the MCP
    /// configuration file to write first (ConfigPath is null when the tool takes it another way).
    /// </summary>
    public sealed class Launch
    {
        public List<string> Args = new List<string>();
        public string Stdin;
        public string ConfigPath;
        public string ConfigJson;
    }

    /// <summary>One thing a running tool said or did, read from a line of its output.</summary>
    public sealed class AiEvent
    {
        public enum Kind { Said, Action, Error, Conversation }
        public Kind What;
        public string Value;
        public AiEvent(Kind what, string value) { What = what; Value = value; }
    }

    /// <summary>
    /// The three assistant CLIs as the AI palette drives them: finding out where each stands,
    /// installing and signing in with the maker's own tools, the command line of a run with
    /// Ralvenor.Mcp.exe as its MCP server, and reading each one's JSON-lines output.
    /// </summary>
    public static class Ai
    {
        /// <summary>Why an installer failed, read from its exit code and output.</summary>
        public enum InstallProblem { Unknown, TemporaryDig, Offline, Blocked, Denied, NoSpace }

        /// <summary>The name the MCP server is registered under in every tool.</summary>
        const string Server = "ralvenor";

        /// <summary>The Antigravity approval rule: every tool of the ralvenor server runs without asking.</summary>
        const string AgyRule = "mcp_" + Server + "_*";

        public static string Label(Provider p)
        {
            return p == Provider.Claude ? "Claude" : p == Provider.Codex ? "Codex" : "Antigravity";
        }

        /// <summary>The program's name as Spawn.Find looks it up.</summary>
        public static string Program(Provider p)
        {
            return p == Provider.Claude ? "claude" : p == Provider.Codex ? "codex" : "agy";
        }

        /// <summary>
        /// Installed, version, signed in, and the account where the tool tells it. Every probe is a
        /// process with a time limit, so this runs off the UI thread.
        /// </summary>
        public static ToolStatus Detect(Provider p)
        {
            var s = new ToolStatus();
            var exe = Spawn.Find(Program(p));
            if (exe == null) return s;
            s.Installed = true;
            var version = Spawn.Run(exe, new[] { "--version" }, 15000);
            if (version.Item1 == 0)
                s.Version = version.Item2.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            if (p == Provider.Claude)
            {
                // `claude auth status --json` prints {loggedIn, email, subscriptionType, …}.
                var r = Spawn.Run(exe, new[] { "auth", "status", "--json" }, 15000);
                int open = r.Item2.IndexOf('{'), close = r.Item2.LastIndexOf('}');
                object status;
                if (open >= 0 && close > open && Json.TryParse(r.Item2.Substring(open, close - open + 1), out status))
                {
                    s.SignedIn = Json.Bool(status, "loggedIn");
                    s.Email = Json.Str(status, "email");
                    s.Plan = Json.Str(status, "subscriptionType");
                }
            }
            else if (p == Provider.Codex)
            {
                // `codex login status` exits 0 when signed in; the account is in the id token it keeps.
                s.SignedIn = Spawn.Run(exe, new[] { "login", "status" }, 15000).Item1 == 0;
                var claims = CodexClaims();
                s.Email = Json.Str(claims, "email");
                s.Plan = Json.Str(claims, "https://api.openai.com/auth", "chatgpt_plan_type");
            }
            else
            {
                // Listing the models needs the Google sign-in the window stored.
                s.SignedIn = Spawn.Run(exe, new[] { "models" }, 15000).Item1 == 0;
            }
            return s;
        }

        /// <summary>The claims of the id token in Codex's auth.json, or null.</summary>
        static object CodexClaims()
        {
            var home = Environment.GetEnvironmentVariable("CODEX_HOME")
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            try
            {
                var token = Json.Str(Json.Parse(File.ReadAllText(Path.Combine(home, "auth.json"))), "tokens", "id_token");
                var parts = (token ?? "").Split('.');
                if (parts.Length < 3) return null;
                // The payload is base64url without padding.
                var b = parts[1].Replace('-', '+').Replace('_', '/');
                b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
                return Json.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b)));
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (FormatException) { return null; }
        }

        /// <summary>Each maker's own PowerShell installer script and terms.</summary>
        public static Ralvenor.Core.Installer Installer(Provider p)
        {
            // NO_COLOR keeps colour codes out of the progress lines the chip shows.
            var env = new Dictionary<string, string> { { "NO_COLOR", "1" } };
            if (p == Provider.Claude)
                return new Ralvenor.Core.Installer { Maker = "Anthropic", Terms = "https://www.anthropic.com/legal/consumer-terms", Url = "https://claude.ai/install.ps1", Env = env };
            if (p == Provider.Codex)
                return new Ralvenor.Core.Installer { Maker = "OpenAI", Terms = "https://openai.com/policies/terms-of-use", Url = "https://chatgpt.com/codex/install.ps1", Env = env };
            return new Ralvenor.Core.Installer { Maker = "Google", Terms = "https://policies.google.com/terms", Url = "https://antigravity.google/cli/install.ps1", Env = env };
        }

        /// <summary>Windows PowerShell from the system folder, never one found on the PATH.</summary>
        public static string PowerShell
        {
            get { return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"); }
        }

        /// <summary>PowerShell's arguments that download the maker's script and run it, as the makers document.</summary>
        public static List<string> InstallArgs(Ralvenor.Core.Installer inst)
        {
            // TLS 1.2 is switched on first: Windows PowerShell 5 may still default to older versions
            // that the makers' servers refuse.
            return new List<string> { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                "[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12; irm " + inst.Url + " | iex" };
        }

        /// <summary>The tool's own sign-in, which opens the browser and waits there.</summary>
        public static List<string> Login(Provider p)
        {
            // Antigravity signs in in its own window, which is the program started with no arguments.
            return p == Provider.Claude ? new List<string> { "auth", "login" }
                 : p == Provider.Codex ? new List<string> { "login" }
                 : new List<string>();
        }

        /// <summary>winget's arguments for Git for Windows, which Claude needs on Windows.</summary>
        public static readonly IList<string> GitInstall = new List<string>
        {
            "install", "--id", "Git.Git", "--exact", "--source", "winget", "--silent",
            "--accept-package-agreements", "--accept-source-agreements",
        };

        /// <summary>The installer's failure by its exit code and its output.</summary>
        public static InstallProblem Problem(int exit, string output)
        {
            var o = (output ?? "").ToLowerInvariant();
            // A name lookup that failed for now is worth one more try.
            if (o.Contains("could not be resolved") || o.Contains("no such host is known") || o.Contains("name resolution"))
                return InstallProblem.TemporaryDig;
            if (o.Contains("unable to connect") || o.Contains("actively refused") || o.Contains("timed out")
                || o.Contains("underlying connection was closed"))
                return InstallProblem.Offline;
            // Windows error 112 is a full disk, 5 is access denied.
            if (exit == 112 || o.Contains("not enough space") || o.Contains("disk is full")) return InstallProblem.NoSpace;
            if (o.Contains("running scripts is disabled") || o.Contains("group policy") || o.Contains("malicious content")
                || o.Contains("blocked"))
                return InstallProblem.Blocked;
            if (exit == 5 || o.Contains("access is denied") || o.Contains("access to the path")) return InstallProblem.Denied;
            return InstallProblem.Unknown;
        }

        /// <summary>What the chip says about a failed install, in the palette's language.</summary>
        public static string ProblemText(Provider p, InstallProblem problem)
        {
            var name = Label(p);
            switch (problem)
            {
                case InstallProblem.TemporaryDig:
                    return "לא הצלחתי להגיע לאתר של " + Installer(p).Maker + " (תקלת רשת זמנית). נסו שוב בעוד רגע.";
                case InstallProblem.Offline:
                    return "אין חיבור לאתר של " + Installer(p).Maker + ". בדקו את החיבור לאינטרנט, חומת האש או הפרוקסי, ונסו שוב.";
                case InstallProblem.Blocked:
                    return "המחשב חוסם את ההתקנה של " + name + " (מדיניות ארגונית או אנטי-וירוס). אפשר לבקש ממנהל המחשב, או להתקין לפי ההוראות.";
                case InstallProblem.Denied:
                    return "אין הרשאה לכתוב לתיקיית ההתקנה של " + name + ". נסו שוב, או התקינו לפי ההוראות.";
                case InstallProblem.NoSpace:
                    return "אין מספיק מקום בדיסק להתקנה של " + name + ". פנו מקום ונסו שוב.";
                default:
                    return "ההתקנה של " + name + " לא הצליחה. נסו שוב, או התקינו לפי ההוראות.";
            }
        }

        /// <summary>
        /// The command line and standard input of one run. Ralvenor.Mcp.exe is started by the tool
        /// with --connect 127.0.0.1:PORT --token-file FILE: the token itself stays in the file. A
        /// later turn resumes the tool's own conversation. The fallback model is Claude's only;
        /// the others keep their own model whatever the switch says.
        /// </summary>
        public static Launch Build(Provider p, string text, int turns, string conversation, bool fallback,
                                   string mcpExe, int port, string tokenFile, string dir)
        {
            var l = new Launch { Stdin = text };
            bool resume = turns > 0 && !string.IsNullOrEmpty(conversation);
            if (p == Provider.Claude)
            {
                // Print mode reads the request from standard input when no prompt argument is given;
                // stream-json in print mode needs --verbose.
                l.ConfigPath = Path.Combine(dir, "mcp.json");
                l.ConfigJson = Json.Pretty(Json.Obj("mcpServers",
                    Json.Obj(Server, Json.Obj("command", mcpExe, "args", McpArgs(port, tokenFile)))));
                l.Args.AddRange(new[] { "-p", "--output-format", "stream-json", "--verbose",
                    "--mcp-config", l.ConfigPath, "--strict-mcp-config", "--allowedTools", "mcp__" + Server,
                    "--model", fallback ? "sonnet" : "opus" });
                if (resume) l.Args.AddRange(new[] { "--resume", conversation });
            }
            else if (p == Provider.Codex)
            {
                // -c values are TOML; a JSON string or array of strings is valid TOML as it is.
                // The folder is no git repository, which exec refuses unless told. "-" reads the
                // request from standard input.
                l.Args.AddRange(new[] { "exec", "--json", "--skip-git-repo-check",
                    "-c", "mcp_servers." + Server + ".command=" + Json.Write(mcpExe),
                    "-c", "mcp_servers." + Server + ".args=" + Json.Write(McpArgs(port, tokenFile)) });
                if (resume) l.Args.AddRange(new[] { "resume", conversation });
                l.Args.Add("-");
            }
            else
            {
                // Antigravity takes its MCP server from AgyRegister, run just before.
                l.Args.AddRange(new[] { "--print", "--output-format", "stream-json" });
                if (resume) l.Args.AddRange(new[] { "--conversation", conversation });
            }
            return l;
        }

        /// <summary>Ralvenor.Mcp.exe's own arguments.</summary>
        static List<string> McpArgs(int port, string tokenFile)
        {
            return new List<string> { "--connect", "127.0.0.1:" + port, "--token-file", tokenFile };
        }

        /// <summary>`agy mcp add`: the server Antigravity starts for a run; `mcp remove ralvenor` undoes it.</summary>
        public static List<string> AgyRegister(string mcpExe, int port, string tokenFile)
        {
            // Arguments after "--" are the server's own, not options of mcp add.
            var args = new List<string> { "mcp", "add", Server, mcpExe, "--" };
            args.AddRange(McpArgs(port, tokenFile));
            return args;
        }

        /// <summary>Antigravity's user settings file, where the approval rule goes.</summary>
        public static string AgySettings
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "antigravity-cli", "settings.json"); }
        }

        /// <summary>
        /// Adds the rule that lets the ralvenor tools run without a question nobody can answer
        /// headless (tools.allowed), keeping every other setting. A file that is not a JSON object
        /// is left as it is.
        /// </summary>
        public static void AllowAgy(string settingsPath)
        {
            var all = File.Exists(settingsPath) ? Json.Parse(File.ReadAllText(settingsPath)) as Dictionary<string, object> : new Dictionary<string, object>();
            if (all == null) throw new InvalidOperationException(settingsPath + " is not a settings object; left unchanged");
            var tools = all.ContainsKey("tools") ? all["tools"] as Dictionary<string, object> : null;
            if (tools == null) all["tools"] = tools = new Dictionary<string, object>();
            var allowed = Json.Arr(tools, "allowed") ?? new List<object>();
            if (allowed.Contains(AgyRule)) return;
            allowed.Add(AgyRule);
            tools["allowed"] = allowed;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            File.WriteAllText(settingsPath, Json.Pretty(all));
        }

        /// <summary>
        /// Takes the rule out again, and the lists it leaves empty; the file is written only when
        /// the rule was there.
        /// </summary>
        public static void RemoveAgyRule(string settingsPath)
        {
            if (!File.Exists(settingsPath)) return;
            var all = Json.Parse(File.ReadAllText(settingsPath));
            var tools = Json.Get(all, "tools") as Dictionary<string, object>;
            var allowed = Json.Arr(tools, "allowed");
            if (allowed == null || !allowed.Remove(AgyRule)) return;
            if (allowed.Count > 0) tools["allowed"] = allowed;
            else tools.Remove("allowed");
            if (tools.Count == 0) ((Dictionary<string, object>)all).Remove("tools");
            File.WriteAllText(settingsPath, Json.Pretty(all));
        }

        /// <summary>
        /// One line of `claude -p --output-format stream-json`: the session id, text, tool calls
        /// (which set toolRan) and failed tool results as events. Returns the error of a result
        /// that failed, else null.
        /// </summary>
        public static string ClaudeLine(string line, List<AiEvent> events, ref bool toolRan)
        {
            object msg;
            if (!Json.TryParse(line, out msg)) return null;
            var type = Json.Str(msg, "type");
            var session = Json.Str(msg, "session_id");
            if ((type == "system" || type == "result") && session != null)
                events.Add(new AiEvent(AiEvent.Kind.Conversation, session));
            foreach (var block in Json.Arr(msg, "message", "content") ?? new List<object>())
            {
                var kind = Json.Str(block, "type");
                if (type == "assistant" && kind == "text" && (Json.Str(block, "text") ?? "").Trim().Length > 0)
                    events.Add(new AiEvent(AiEvent.Kind.Said, Json.Str(block, "text").Trim()));
                else if (type == "assistant" && kind == "tool_use")
                {
                    toolRan = true;
                    events.Add(new AiEvent(AiEvent.Kind.Action, Step(Json.Str(block, "name"), Json.Get(block, "input"))));
                }
                else if (type == "user" && kind == "tool_result" && Json.Bool(block, "is_error"))
                    events.Add(new AiEvent(AiEvent.Kind.Error, Text(Json.Get(block, "content"))));
            }
            // The result repeats the last text; only a failed one is news.
            if (type != "result" || (!Json.Bool(msg, "is_error") && Json.Str(msg, "subtype") == "success")) return null;
            var errors = Json.Arr(msg, "errors");
            return Json.Str(msg, "result")
                   ?? (errors != null && errors.Count > 0 ? string.Join("; ", errors.Select(Text)) : null)
                   ?? Json.Str(msg, "subtype") ?? "error";
        }

        /// <summary>
        /// One line of `codex exec --json`: the thread id, agent messages, tool and command steps
        /// as they start, and failed items, failed turns and stream errors as Error events.
        /// </summary>
        public static void CodexLine(string line, List<AiEvent> events)
        {
            object msg;
            if (!Json.TryParse(line, out msg)) return;
            var item = Json.Get(msg, "item");
            var kind = Json.Str(item, "type");
            switch (Json.Str(msg, "type"))
            {
                case "thread.started":
                    if (Json.Str(msg, "thread_id") != null) events.Add(new AiEvent(AiEvent.Kind.Conversation, Json.Str(msg, "thread_id")));
                    break;
                case "item.started":
                    if (kind == "mcp_tool_call") events.Add(new AiEvent(AiEvent.Kind.Action, Step(Json.Str(item, "tool"), Json.Get(item, "arguments"))));
                    else if (kind == "command_execution") events.Add(new AiEvent(AiEvent.Kind.Action, Step("shell", Json.Get(item, "command"))));
                    break;
                case "item.completed":
                    if (kind == "agent_message" && (Json.Str(item, "text") ?? "").Trim().Length > 0)
                        events.Add(new AiEvent(AiEvent.Kind.Said, Json.Str(item, "text").Trim()));
                    else if (kind == "error" || Json.Str(item, "status") == "failed")
                        events.Add(new AiEvent(AiEvent.Kind.Error,
                            Json.Str(item, "message") ?? Json.Str(item, "error", "message")
                            ?? (Json.Str(item, "tool") ?? Json.Str(item, "command") ?? kind) + " failed"));
                    break;
                case "turn.failed":
                    events.Add(new AiEvent(AiEvent.Kind.Error, Json.Str(msg, "error", "message") ?? "the turn failed"));
                    break;
                case "error":
                    events.Add(new AiEvent(AiEvent.Kind.Error, Json.Str(msg, "message") ?? "error"));
                    break;
            }
        }

        /// <summary>
        /// One line of Antigravity's stream-json, Gemini CLI's format (init, message, tool_use,
        /// tool_result, error, result). Assistant text comes in pieces: they gather in pending and
        /// are said as one when anything else arrives. Returns the error of a failed result.
        /// </summary>
        public static string AgyLine(string line, List<AiEvent> events, ref string pending)
        {
            object msg;
            if (!Json.TryParse(line, out msg)) return null;
            var type = Json.Str(msg, "type");
            if (type == "message" && Json.Str(msg, "role") != "assistant") return null;
            if (type == "message")
            {
                pending = (pending ?? "") + Json.Str(msg, "content");
                if (Json.Bool(msg, "delta")) return null;
            }
            if ((pending ?? "").Trim().Length > 0) events.Add(new AiEvent(AiEvent.Kind.Said, pending.Trim()));
            pending = "";
            switch (type)
            {
                case "init":
                    var session = Json.Str(msg, "session_id") ?? Json.Str(msg, "conversation_id");
                    if (session != null) events.Add(new AiEvent(AiEvent.Kind.Conversation, session));
                    break;
                case "tool_use":
                    events.Add(new AiEvent(AiEvent.Kind.Action, Step(Json.Str(msg, "tool_name"), Json.Get(msg, "parameters"))));
                    break;
                case "tool_result":
                    if (Json.Str(msg, "status") == "error")
                        events.Add(new AiEvent(AiEvent.Kind.Error, Json.Str(msg, "error", "message") ?? Text(Json.Get(msg, "output"))));
                    break;
                case "error":
                    // Warnings are not failures.
                    if (Json.Str(msg, "severity") != "warning") events.Add(new AiEvent(AiEvent.Kind.Error, Json.Str(msg, "message") ?? "error"));
                    break;
                case "result":
                    if (Json.Str(msg, "status") == "error") return Json.Str(msg, "error", "message") ?? "error";
                    break;
            }
            return null;
        }

        /// <summary>A step as the palette lists it: "▸ tool {arguments}", the server prefix dropped.</summary>
        static string Step(string name, object input)
        {
            name = name ?? "tool";
            foreach (var prefix in new[] { "mcp__" + Server + "__", "mcp_" + Server + "_", Server + "__" })
                if (name.StartsWith(prefix, StringComparison.Ordinal)) name = name.Substring(prefix.Length);
            var args = input == null ? "" : input as string ?? Json.Write(input);
            if (args == "{}") args = "";
            if (args.Length > 300) args = args.Substring(0, 300) + "…";
            return "▸ " + name + (args.Length > 0 ? " " + args : "");
        }

        /// <summary>A text, or the joined texts of a content list ([{type:"text", text}]).</summary>
        static string Text(object content)
        {
            if (content is string s) return s;
            var list = Json.Arr(content);
            if (list != null) return string.Join("\n", list.Select(c => Json.Str(c, "text") ?? (c as string) ?? Json.Write(c)));
            return content == null ? "" : Json.Write(content);
        }

        /// <summary>Claude on Windows runs its shell through Git for Windows' bash and stops without it.</summary>
        public static bool NeedsGit(string why)
        {
            var w = (why ?? "").ToLowerInvariant();
            return w.Contains("git-bash") || w.Contains("claude_code_git_bash_path");
        }

        /// <summary>
        /// The chosen model is not open to this account, and no tool has run yet: a second run on
        /// the fallback model cannot repeat anything in the drawing.
        /// </summary>
        public static bool ShouldRetry(string why, bool toolRan)
        {
            if (toolRan) return false;
            var w = (why ?? "").ToLowerInvariant();
            return w.Contains("model") && (w.Contains("not_found") || w.Contains("may not exist")
                   || w.Contains("not have access") || w.Contains("not available"));
        }

        /// <summary>
        /// The drawing as the request's preface: the summary line, the selection (how many, and
        /// the described ones, which may be fewer) and the commands used lately.
        /// </summary>
        public static string Context(string summary, IList<string> picked, int count, IList<string> recent)
        {
            var sb = new StringBuilder("AutoCAD now (context for the request below, not part of it):\n");
            sb.Append(summary).Append('\n');
            if (count == 0) sb.Append("selection: none\n");
            else
            {
                sb.Append("selection: ").Append(count).Append(count == 1 ? " object" : " objects");
                if (picked.Count < count) sb.Append(", the first ").Append(picked.Count).Append(" described");
                sb.Append('\n');
                foreach (var d in picked) sb.Append("  ").Append(d).Append('\n');
            }
            sb.Append("recent commands: ").Append(recent.Count == 0 ? "none" : string.Join(", ", recent));
            return sb.ToString();
        }
    }
}

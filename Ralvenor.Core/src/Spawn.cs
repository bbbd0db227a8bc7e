using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvenor.Core
{
    /// <summary>
    /// Finding and launching the provider CLIs.
    ///
    /// Providers expose npm .cmd launchers on Windows and some WinGet releases
    /// expose native .exe files. ProcessStartInfo.FileName has no PATHEXT search
    /// and a .cmd file is run through cmd.exe's parser.
    /// </summary>
    public static class Spawn
    {
        /// <summary>
        /// cmd metacharacters plus space, comma and semicolon, which cmd treats as separators; each
        /// match is prefixed with a caret.
        /// </summary>
        static readonly Regex Meta = new Regex(@"([()\][%!^""`<>&|;, *?])");

        /// <summary>
        /// PATH + PATHEXT → full path, or null.
        ///
        /// In each PATH directory .exe is tried before .cmd and .bat. Only the first match is
        /// trusted: a launcher found further along the PATH must never shadow the
        /// one the person's own PATH order picked.
        /// </summary>
        public static string Find(string program, string pathVar, string localAppData)
        {
            string[] exts = { ".exe", ".cmd", ".bat" };
            // Empty PATH entries are skipped; leaving them in would make Path.Combine resolve
            // against the working directory.
            foreach (var raw in (pathVar ?? "").Split(';').Where(d => d.Trim().Length > 0))
            {
                // PATH entries may be quoted; the quotes would make File.Exists fail.
                var dir = raw.Trim().Trim('"');
                // The extension loop is inside the directory loop, so an earlier directory's .cmd
                // beats a later directory's .exe.
                foreach (var ext in exts)
                {
                    try
                    {
                        var candidate = Path.Combine(dir, program + ext);
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch (ArgumentException) { /* a path that cannot be a path */ }
                }
            }

            // Antigravity installed by WinGet without a PATH entry: its link, else the package folder.
            if (program == "agy" && !string.IsNullOrEmpty(localAppData))
            {
                var programs = Path.Combine(localAppData, "Microsoft", "WinGet");
                var alias = Path.Combine(programs, "Links", "agy.exe");
                if (File.Exists(alias)) return alias;
                try
                {
                    // When several package folders match, the first one listed that holds agy.exe
                    // wins.
                    return Directory.GetDirectories(Path.Combine(programs, "Packages"), "Google.AntigravityCLI_*")
                                    .Select(d => Path.Combine(d, "agy.exe"))
                                    .FirstOrDefault(File.Exists);
                }
                catch (IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
            }
            return null;
        }

        /// <summary>
        /// A program on this process's PATH (then, on Windows, the PATH the person's settings hold
        /// now, so a tool installed while AutoCAD runs is found), or Antigravity's WinGet folder
        /// under LOCALAPPDATA, through the three-argument Find.
        /// </summary>
        public static string Find(string program)
        {
            var dirs = new List<string>((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                foreach (var target in new[] { EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
                    dirs.AddRange(Environment.ExpandEnvironmentVariables(Environment.GetEnvironmentVariable("PATH", target) ?? "").Split(';'));
            var found = Find(program, string.Join(";", dirs), Environment.GetEnvironmentVariable("LOCALAPPDATA"));
            if (found != null || Environment.OSVersion.Platform == PlatformID.Win32NT) return found;
            // Outside Windows a program carries no extension: the bare name, in PATH order.
            return dirs.Where(d => d.Trim().Length > 0).Select(d => Path.Combine(d.Trim(), program)).FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Runs a program to its end and gives (exit code, what it wrote on both outputs). Exit is -1
        /// when it cannot start or is still running after timeoutMs; it is then stopped with
        /// everything it started. Each output line also goes to onLine as it comes. Standard input
        /// is closed at once, so nothing waits for an answer nobody gives.
        /// </summary>
        /// <param name="consoleEncoding">For Windows console programs (PowerShell, winget), which
        /// write in the console's OEM code page when their output is redirected; the assistant CLIs
        /// write UTF-8.</param>
        public static ValueTuple<int, string> Run(string program, IList<string> args, int timeoutMs,
            IDictionary<string, string> env = null, Action<string> onLine = null, bool consoleEncoding = false)
        {
            var output = new StringBuilder();
            Process p;
            try
            {
                var line = CommandLine(program, args);
                var encoding = consoleEncoding
                    ? Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                    : new UTF8Encoding(false);
                var si = new ProcessStartInfo(line.Key, line.Value)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = encoding, StandardErrorEncoding = encoding,
                };
                if (env != null) foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
                p = Process.Start(si);
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is ArgumentException
                                      || e is IOException || e is NotSupportedException)
            {
                return (-1, e.Message);
            }
            using (p)
            {
                try { p.StandardInput.Close(); }
                catch (IOException) { /* it has already gone */ }
                // Both outputs land in one text, line by line, in the order they arrive.
                DataReceivedEventHandler take = (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (output)
                    {
                        output.AppendLine(e.Data);
                        onLine?.Invoke(e.Data);
                    }
                };
                p.OutputDataReceived += take;
                p.ErrorDataReceived += take;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs))
                {
                    Kill(p.Id);
                    lock (output) return (-1, output.ToString());
                }
                // The second wait returns once both outputs have been read to their end.
                p.WaitForExit();
                lock (output) return (p.ExitCode, output.ToString());
            }
        }

        /// <summary>
        /// Stops a process and every process it started: the Stop button, and a Run past its time.
        /// </summary>
        public static void Kill(int pid)
        {
            var tree = new List<int> { pid };
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // taskkill /T takes the tool together with what it started (cmd, node, Ralvenor.Mcp.exe).
                if (Run(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                        new[] { "/PID", pid.ToString(CultureInfo.InvariantCulture), "/T", "/F" }, 10000).Item1 == 0)
                    return;
            }
            else
            {
                // Without taskkill the tree comes from ps (process, parent), walked down from pid.
                var pairs = Run("ps", new[] { "-e", "-o", "pid=,ppid=" }, 10000).Item2
                    .Split('\n').Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f.Length == 2 && f.All(x => x.All(char.IsDigit)))
                    .Select(f => new { Id = int.Parse(f[0]), Parent = int.Parse(f[1]) }).ToList();
                for (int i = 0; i < tree.Count; i++)
                    tree.AddRange(pairs.Where(x => x.Parent == tree[i] && !tree.Contains(x.Id)).Select(x => x.Id));
            }
            foreach (var id in tree)
            {
                try { using (var p = Process.GetProcessById(id)) p.Kill(); }
                catch (ArgumentException) { /* already gone */ }
                catch (InvalidOperationException) { /* ended meanwhile */ }
                catch (Win32Exception) { /* not ours to stop */ }
            }
        }

        /// <summary>
        /// The MSVCRT command-line escaping of one argument.
        /// </summary>
        public static string Quote(string a)
        {
            // An empty argument still has to be quoted, or it would disappear from the command
            // line.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', (char)0x0B, '"' }) < 0)
                return a;
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') backslashes++;
                else if (c == '"') { sb.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; }
                else { sb.Append('\\', backslashes).Append(c); backslashes = 0; }
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote:
            // c:\dir\ becomes "c:\dir\\".
            return sb.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Program and argument string for Process.Start; a .cmd or .bat file goes
        /// through cmd.exe, with every cmd metacharacter escaped twice.
        /// </summary>
        public static KeyValuePair<string, string> CommandLine(string program, IList<string> args)
        {
            if (!program.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                && !program.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                return new KeyValuePair<string, string>(program, string.Join(" ", args.Select(Quote)));

            // What a .cmd expansion may be carrying that the line may not: a
            // line feed ends the line, a carriage return is rewritten by cmd.
            if (args.Any(a => a.IndexOf('\n') >= 0 || a.IndexOf('\r') >= 0))
                throw new ArgumentException(
                    "a multi-line argument cannot go through " + Path.GetFileName(program));

            var parts = new List<string> { Meta.Replace(program, "^$1") };
            foreach (var raw in args)
            {
                // Same rule as Quote: backslashes before a quote are doubled and the quote is
                // escaped.
                var q = Regex.Replace(raw, @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled before the closing quote is added.
                q = Regex.Replace(q, @"(\\*)$", "$1$1");
                // Every argument is quoted, including ones without spaces, so caret-escaping
                // always works on a known shape.
                q = "\"" + q + "\"";
                q = Meta.Replace(q, "^$1"); // cmd's own parser
                q = Meta.Replace(q, "^$1"); // the AutoRun macro's
                parts.Add(q);
            }

            // cmd's own quote-stripping rule: line = "prog args". ComSpec is the
            // shell to run; cmd.exe is the fallback.
            return new KeyValuePair<string, string>(
                Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                "/d /s /c \"" + string.Join(" ", parts) + "\"");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Ralvenor.Core
{
    // ---- the shared bridge (the TCP listener and the local client speak the same line-based JSON) ----
    //
    // localhost only, a random token per session, UTF-8 text.

    public sealed class BridgeServer : IDisposable
    {
        readonly TcpListener listener;
        readonly Func<string, Dictionary<string, object>, object> handler;
        volatile bool stopped;

        public string Token { get; }
        public int Port { get; }

        public BridgeServer(Func<string, Dictionary<string, object>, object> handler)
        {
            this.handler = handler;
            // 24 random bytes give a 48-character lowercase hex token.
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            // Port 0 lets the system pick a free port on loopback only; Port reads back the one it
            // chose.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "ralvenor-bridge" }.Start();
        }

        void Accept()
        {
            while (!stopped)
            {
                TcpClient c;
                // Dispose stops the listener, which makes AcceptTcpClient throw and ends this
                // loop.
                try { c = listener.AcceptTcpClient(); } catch { break; }
                // One thread per connection, so a slow client never holds up the others.
                new Thread(() => Serve(c)) { IsBackground = true, Name = "ralvenor-bridge-conn" }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
            using (var r = new StreamReader(s, new UTF8Encoding(false)))
            using (var w = new StreamWriter(s, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true })
            {
                try
                {
                    string line;
                    // A connection can carry many requests, one JSON object per line, each
                    // answered in order.
                    while (!stopped && (line = r.ReadLine()) != null)
                    {
                        var answer = Answer(line);
                        w.WriteLine(Json.Write(answer));
                        // A wrong token closes the connection, so one connection cannot keep
                        // guessing.
                        if (Json.Str(answer, "error") == "bad token") return;
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>One request in, one answer out.</summary>
        public Dictionary<string, object> Answer(string line)
        {
            object request;
            if (!Json.TryParse(line, out request) || !(request is Dictionary<string, object>))
                return Json.Obj("ok", false, "error", "bad request");
            // A missing token is compared as an empty string, which always fails against the
            // 48-character token.
            if (!SameToken(Json.Str(request, "token") ?? "", Token))
                return Json.Obj("ok", false, "error", "bad token");
            var name = Json.Str(request, "tool");
            if (String.IsNullOrEmpty(name)) return Json.Obj("ok", false, "error", "bad request");
            // Missing or non-object args become an empty dictionary, so the handler never gets
            // null.
            var args = Json.Get(request, "args") as Dictionary<string, object>
                       ?? new Dictionary<string, object>();
            try { return Json.Obj("ok", true, "result", handler(name, args)); }
            catch (ToolFailed f) { return Json.Obj("ok", false, "error", f.Message); }
            catch (Exception e) { return Json.Obj("ok", false, "error", e.GetType().Name + ": " + e.Message); }
        }

        // No shortcut out: a timing difference is how one local process reads another one's token.
        public static bool SameToken(string a, string b)
        {
            // Only the length shows early; the token's length is fixed anyway.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // Every character is compared whatever the earlier ones were, so the time does not
            // depend on where the first difference sits.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public void Dispose() { stopped = true; try { listener.Stop(); } catch { } }
    }

    /// <summary>The client side of the same bridge: one reused connection, one retry after a
    /// broken connection, none for the command line.</summary>
    public sealed class BridgeClient : IDisposable
    {
        readonly string host;
        readonly int port;
        readonly string token;
        TcpClient tcp;
        StreamReader reader;
        StreamWriter writer;

        public BridgeClient(string hostPort, string token)
        {
            // LastIndexOf so only the text after the last colon is the port; colon at 0 means no
            // host.
            int colon = hostPort.LastIndexOf(':');
            if (colon <= 0 || !Int32.TryParse(hostPort.Substring(colon + 1), out port))
                throw new ArgumentException("--connect needs host:port");
            host = hostPort.Substring(0, colon);
            // The host is only checked; Open always connects to IPAddress.Loopback.
            if (host != "127.0.0.1" && host != "localhost")
                throw new ArgumentException("--connect is for this computer only (127.0.0.1)");
            this.token = token;
        }

        void Open()
        {
            tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var s = tcp.GetStream();
            reader = new StreamReader(s, new UTF8Encoding(false));
            writer = new StreamWriter(s, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }

        public object Call(string tool, Dictionary<string, object> args)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (tcp == null) Open();
                    writer.WriteLine(Json.Write(Json.Obj("token", token, "tool", tool, "args", args)));
                    var line = reader.ReadLine();
                    // A null line means the server closed the connection, for example after a bad
                    // token.
                    if (line == null) throw new IOException("closed");
                    var answer = Json.Parse(line);
                    if (Json.Bool(answer, "ok")) return Json.Get(answer, "result");
                    // A tool error is not an IOException, so it passes straight up without a
                    // retry.
                    throw new ToolFailed(Json.Str(answer, "error") ?? "error");
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    // A broken connection is dropped so the next attempt opens a fresh one.
                    Dispose();
                    // command_line is never sent twice, since the first attempt may already have
                    // reached AutoCAD.
                    if (attempt > 0 || tool == "command_line")
                        throw new ToolFailed("AutoCAD is not reachable (is the drawing still open, and the AI palette?): "
                                             + e.Message);
                }
            }
        }

        public void Dispose() { try { tcp?.Close(); } catch { } tcp = null; }
    }
}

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
    /// <summary>
    /// The host side of the local bridge. It listens on 127.0.0.1 only, on a port
    /// the OS picked, and requires a random token with every request.
    /// </summary>
    public sealed class BridgeServer : IDisposable
    {
        readonly TcpListener listener;
        readonly Func<string, Dictionary<string, object>, object> handler;
        public string Token { get; private set; }
        public int Port { get; private set; }
        /// <summary>
        /// Volatile, so the accept thread and every connection thread see the write from Dispose
        /// without a lock.
        /// </summary>
        volatile bool stopped;

        /// <summary>handler(tool, args) returns the result, or throws ToolFailed.</summary>
        public BridgeServer(Func<string, Dictionary<string, object>, object> handler)
        {
            this.handler = handler;
            var b = new byte[24];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            // The 24 random bytes become 48 lowercase hex characters: BitConverter gives
            // "AB-01-...", the dashes are removed, and lowercasing gives "ab01...".
            Token = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            // Port 0 lets the OS pick a free port; the real port can only be read back after
            // Start.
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
                // AcceptTcpClient throws once Dispose stops the listener, and the catch is how the
                // loop ends.
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "ralvenor-bridge-conn" }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            // The encodings write no BOM, which keeps a byte-order prefix off the first JSON line.
            // AutoFlush sends each reply as soon as it is written.
            using (c)
            using (var stream = c.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true })
            {
                try
                {
                    string line;
                    while (!stopped && (line = reader.ReadLine()) != null)
                    {
                        var resp = Answer(line);
                        writer.WriteLine(Json.Write(resp));
                        // A client with a wrong token gets one error and is dropped.
                        if (Json.Str(resp, "error") == "bad token") break;
                    }
                }
                catch (IOException) { }
            }
        }

        public Dictionary<string, object> Answer(string line)
        {
            object req;
            // The order matters: shape first, then token, then tool name, so nothing reaches the
            // handler without the right token. A missing token becomes "", which fails SameToken
            // on length.
            if (!Json.TryParse(line, out req) || !(req is Dictionary<string, object>))
                return Json.Obj("ok", false, "error", "bad request");
            var token = Json.Str(req, "token") ?? "";
            if (!BridgeServer.SameToken(token, Token)) return Json.Obj("ok", false, "error", "bad token");
            var tool = Json.Str(req, "tool");
            if (string.IsNullOrEmpty(tool)) return Json.Obj("ok", false, "error", "bad request");
            // Missing or non-object args become an empty dictionary, so the handler never receives
            // null.
            var args = Json.Get(req, "args") as Dictionary<string, object> ?? new Dictionary<string, object>();
            // A ToolFailed message is passed on as it is. Any other exception is reported with its
            // type name first, such as "ArgumentException: ...".
            try { return Json.Obj("ok", true, "result", handler(tool, args)); }
            catch (ToolFailed e) { return Json.Obj("ok", false, "error", e.Message); }
            catch (Exception e) { return Json.Obj("ok", false, "error", e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Comparison of two equal-length tokens without an early exit.</summary>
        public static bool SameToken(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int acc = 0;
            // Every character pair is compared. OR-ing the XOR of each pair leaves acc nonzero if
            // any pair differs; for example, 'a' ^ 'b' is 3.
            for (int i = 0; i < a.Length; i++) acc |= a[i] ^ b[i];
            return acc == 0;
        }

        public void Dispose() { stopped = true; try { listener.Stop(); } catch { } }
    }

    /// <summary>What the MCP process uses to call the running host.</summary>
    public sealed class BridgeClient : IDisposable
    {
        readonly string host, token;
        readonly int port;
        TcpClient tcp;
        StreamReader reader;
        StreamWriter writer;

        /// <summary>hostPort is "127.0.0.1:port". Anything else is refused.</summary>
        public BridgeClient(string hostPort, string token)
        {
            var i = hostPort.LastIndexOf(':');
            if (i <= 0 || !int.TryParse(hostPort.Substring(i + 1), out port))
                throw new ArgumentException("--connect needs host:port");
            host = hostPort.Substring(0, i);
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

        /// <summary>One retry, and only for a read (a command is sent at most once).</summary>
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
                    // token. Turning it into an IOException sends it down the retry path.
                    if (line == null) throw new IOException("closed");
                    var resp = Json.Parse(line);
                    if (Json.Bool(resp, "ok")) return Json.Get(resp, "result");
                    // ToolFailed is not matched by the catch filter below, so an error reply from
                    // the server is thrown at once with no retry.
                    throw new ToolFailed(Json.Str(resp, "error") ?? "error");
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    // Drops the broken connection and sets tcp to null, so the next attempt opens
                    // a fresh one.
                    Dispose();
                    // A write may have gone through already. Only reads get a second try.
                    if (attempt > 0 || tool == "command_line") throw new ToolFailed("AutoCAD is not reachable (is the drawing still open, and the AI palette?): " + e.Message);
                }
            }
        }
        public void Dispose()
        {
            try { if (tcp != null) tcp.Close(); } catch { }
            tcp = null;
        }
    }
}

/*
 * Reads its arguments, builds a BridgeClient, and relays stdin lines through McpServer, which
 * reaches the bridge through client.Call. Each reply that is not null is written back as one line,
 * and the process exits with 0 once stdin ends.
 */
using System;
using System.IO;
using System.Text;
using Ralvenor.Core;

static class Program
{
    // A thin stdio transport only — all logic is Ralvenor.Core.McpServer;
    // errors never crash the loop.
    static int Main(string[] args)
    {
        string connect = null, tokenFile = null;
        // The bound stops one short so every flag has a value; a flag in last place is ignored,
        // and unknown arguments are skipped one at a time.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--connect") connect = args[++i];
            else if (args[i] == "--token-file")
            {
                // tokenFile holds the trimmed file contents, not the path, so surrounding
                // whitespace such as a trailing newline is removed.
                try { tokenFile = File.ReadAllText(args[++i]).Trim(); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("token file: " + e.Message);
                    return 2;
                }
            }
        }
        // Exit code 2 marks every argument or setup failure.
        if (connect == null || tokenFile == null)
        {
            Console.Error.WriteLine("usage: Ralvenor.Mcp.exe --connect 127.0.0.1:PORT --token-file PATH");
            return 2;
        }
        BridgeClient client;
        try
        {
            client = new BridgeClient(connect, tokenFile);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }

        var server = new McpServer((verb, a) => client.Call(verb, a));
        // No byte-order mark is emitted on stdout.
        var utf8 = new UTF8Encoding(false);
        // Byte-accurate stdio; LF-terminated JSON responses.
        using (var stdin = new StreamReader(Console.OpenStandardInput(), utf8))
        using (var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8)
        { NewLine = "\n", AutoFlush = true })
        {
            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                string resp;
                try { resp = server.HandleLine(line); }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    continue;
                }
                if (resp != null) stdout.WriteLine(resp);
            }
        }
        // Runs after stdin reaches end of input.
        client.Dispose();
        return 0;
    }
}

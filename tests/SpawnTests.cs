using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ralvenor.Core;
using Xunit;

public class SpawnTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvenor-spawn-" + Guid.NewGuid().ToString("N"));

    public SpawnTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>A shell script of the test's own, made runnable through Spawn.Run itself.</summary>
    string Script(string name, string body)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Assert.Equal(0, Spawn.Run("chmod", new[] { "+x", path }, 10000).Item1);
        return path;
    }

    [Fact]
    public void RunGivesTheExitCodeBothOutputsAndEachLineToTheCallback()
    {
        var tool = Script("tool", "echo \"got $1 $RALVENOR_TEST\"\necho oops >&2\nexit 3");
        var lines = new List<string>();
        var r = Spawn.Run(tool, new[] { "a b" }, 20000, new Dictionary<string, string> { { "RALVENOR_TEST", "env" } }, lines.Add);
        Assert.Equal(3, r.Item1);
        Assert.Contains("got a b env", r.Item2);
        Assert.Contains("oops", r.Item2);
        Assert.Equal(new[] { "got a b env", "oops" }, lines.OrderBy(l => l));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RunGivesMinusOneWhenTheProgramCannotStartOrRunsPastItsTime(bool exists)
    {
        var program = exists ? Script("slow", "sleep 30") : Path.Combine(dir, "nothing-here");
        var watch = Stopwatch.StartNew();
        Assert.Equal(-1, Spawn.Run(program, new string[0], 1000).Item1);
        Assert.True(watch.ElapsedMilliseconds < 15000);
    }

    [Fact]
    public void KillStopsTheToolAndWhatItStarted()
    {
        var tool = Script("parent", "sleep 60 &\necho $!\nwait");
        using (var p = Process.Start(new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            int child = int.Parse(p.StandardOutput.ReadLine());
            Spawn.Kill(p.Id);
            Assert.True(p.WaitForExit(10000));
            Assert.True(Gone(child));
        }
    }

    /// <summary>The process has ended (a zombie nobody reaped yet counts as ended).</summary>
    static bool Gone(int pid)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + pid + "/stat");
                if ("ZX".Contains(stat[stat.LastIndexOf(')') + 2])) return true;
            }
            catch (IOException) { return true; }
            Thread.Sleep(100);
        }
        return false;
    }

    [Theory]
    [InlineData("tool.cmd")]
    [InlineData("tool")]
    public void FindLooksThroughThisProcessPath(string file)
    {
        string first = Path.Combine(dir, "first"), second = Path.Combine(dir, "second");
        Directory.CreateDirectory(first);
        Directory.CreateDirectory(second);
        File.WriteAllText(Path.Combine(second, file), "");
        // The same name outside the PATH is never found.
        File.WriteAllText(Path.Combine(dir, file), "");
        var old = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", first + Path.PathSeparator + second + Path.PathSeparator + old);
        try
        {
            Assert.Equal(Path.Combine(second, file), Spawn.Find("tool"));
            Assert.Null(Spawn.Find("ralvenor-no-such-tool"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", old); }
    }
}

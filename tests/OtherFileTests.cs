using System;
using System.Collections.Generic;
using System.IO;
using Ralvenor.Core;
using Xunit;

public class OtherFileTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvenor-other-" + Guid.NewGuid().ToString("N"), "My Plans");

    public OtherFileTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(Path.GetDirectoryName(dir), true); }

    string Make(string name, long size)
    {
        string path = Path.Combine(dir, name);
        using (var stream = File.Create(path)) stream.SetLength(size);
        return path;
    }

    [Fact]
    public void NormalizeDropsQuotesAndRefusesRelativeOrOtherTypes()
    {
        string full = Path.Combine(dir, "a.dwg");
        Assert.Equal(full, OtherFile.Normalize("  \"" + full + "\" ", out string why));
        Assert.Equal(full, OtherFile.Normalize(Path.Combine(dir, "..", "My Plans", "a.dwg"), out why));
        Assert.Null(OtherFile.Normalize("plans/a.dwg", out why));
        Assert.Contains("full path", why);
        Assert.Null(OtherFile.Normalize(Path.Combine(dir, "a.txt"), out why));
        Assert.Contains(".dwg", why);
        Assert.Null(OtherFile.Normalize(" ", out why));
    }

    [Fact]
    public void CheckFileSaysWhyAFileCannotBeRead()
    {
        Assert.Null(OtherFile.CheckFile(Make("a.DXF", 10)));
        Assert.Contains("no such file", OtherFile.CheckFile(Path.Combine(dir, "none.dwg")));
        Assert.Contains("folder", OtherFile.CheckFile(Directory.CreateDirectory(Path.Combine(dir, "b.dwg")).FullName));
        Assert.Contains(".dwg", OtherFile.CheckFile(Make("c.bak", 10)));
        Assert.Contains("too large", OtherFile.CheckFile(Make("d.dwg", 300L * 1024 * 1024)));
    }

    [Fact]
    public void OnlyAPathTypedInARequestOrAttachedIsNamed()
    {
        string typed = Make("site plan.dwg", 10), attached = Make("b.dxf", 10), other = Make("c.dwg", 10);
        var said = new List<string> { "תעתיק את הבלוקים מ-" + typed + ". תודה", "draw a line" };
        var picked = new List<string> { attached };
        Assert.True(OtherFile.Named(typed, said, picked));
        Assert.True(OtherFile.Named(attached, said, picked));
        Assert.False(OtherFile.Named(other, said, picked));
        said.Add("read \"" + other + "x\" or " + other + ".bak or c.dwg");
        Assert.False(OtherFile.Named(other, said, picked));
        said.Add("read \"" + other + "\"");
        Assert.True(OtherFile.Named(other, said, picked));
    }
}

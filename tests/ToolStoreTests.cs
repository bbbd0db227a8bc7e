using System;
using System.IO;
using System.Linq;
using Ralvenor.Core;
using Xunit;

[Collection("settings")]
public class ToolStoreTests : IDisposable
{
    const string Name = "RalvenorTestBox";

    public void Dispose()
    {
        foreach (string file in new[] { ToolStore.LispFile(Name), Path.ChangeExtension(ToolStore.LispFile(Name), ".txt") })
            File.Delete(file);
    }

    [Fact]
    public void SavedCommandListsWithItsCodeUntilDeleted()
    {
        string code = "(defun c:" + Name + " (/) (command \"_.RECTANG\" \"0,0\" \"1,1\"))";
        SavedTool saved = ToolStore.Save("c:" + Name.ToLowerInvariant(), code, " מלבן קטן. ");
        Assert.Equal(Name.ToUpperInvariant(), saved.Name);
        Assert.True(File.Exists(ToolStore.LispFile(Name)));

        SavedTool listed = ToolStore.List().Single(t => t.Name == saved.Name);
        Assert.True(listed.Intact);
        Assert.Null(listed.Problem);
        Assert.Equal("מלבן קטן.", listed.Explanation);
        Assert.Equal(code, ToolStore.Code(listed));

        ToolStore.Delete(Name);
        Assert.DoesNotContain(ToolStore.List(), t => t.Name == saved.Name);
        Assert.Throws<InvalidOperationException>(() => ToolStore.Delete(Name));
    }

    [Fact]
    public void RefusedCodeIsNotSavedAndAnEditedFileListsAsNotIntact()
    {
        var refused = Assert.Throws<InvalidOperationException>(() => ToolStore.Save(Name, "(defun c:" + Name + " (/) (load \"x\"))", ""));
        Assert.Contains("load", refused.Message);
        Assert.False(File.Exists(ToolStore.LispFile(Name)));

        ToolStore.Save(Name, "(defun c:" + Name + " (/) (princ))", "");
        File.WriteAllText(ToolStore.LispFile(Name), "(defun c:" + Name + " (/) (startapp \"cmd\"))");
        SavedTool edited = ToolStore.List().Single(t => t.Name == Name.ToUpperInvariant());
        Assert.False(edited.Intact);
        Assert.Contains("startapp", edited.Problem);
    }
}

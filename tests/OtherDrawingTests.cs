// Another drawing read by the assistant's tools (Acad.Tool): a .dxf the test writes, allowed as
// the palette allows it (the person typed its path in a request), inspected and copied from into
// a drawing of the AutoCAD stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCAD.StandIn;
using Ralvenor.Core;
using Ralvenor.Plugin;
using Xunit;

[Collection("acad")]
public class OtherDrawingTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvenor-draw-" + Guid.NewGuid().ToString("N"));
    readonly string file;
    readonly Document doc = Session.Open(null);
    /// <summary>What the person wrote in this conversation, as AiPane keeps it.</summary>
    readonly List<string> said = new List<string>();
    readonly List<string> locks = new List<string>();

    /// <summary>
    /// In metres: layers WALLS (three lines, one of them handle 2A) and DOORS (a circle and a
    /// DOOR block with its attribute), and a text.
    /// </summary>
    static readonly string[] Dxf =
    {
        "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "6", "0", "ENDSEC",
        "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER",
        "0", "LAYER", "2", "WALLS", "62", "1", "0", "LAYER", "2", "DOORS", "62", "3", "0", "ENDTAB", "0", "ENDSEC",
        "0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "DOOR", "10", "0", "20", "0",
        "0", "LINE", "8", "0", "10", "0", "20", "0", "11", "0.9", "21", "0",
        "0", "ATTDEF", "8", "0", "10", "0", "20", "0.1", "40", "0.2", "1", "?", "2", "NO", "0", "ENDBLK", "0", "ENDSEC",
        "0", "SECTION", "2", "ENTITIES",
        "0", "LINE", "5", "2A", "8", "WALLS", "10", "0", "20", "0", "11", "10", "21", "0",
        "0", "LINE", "5", "2B", "8", "WALLS", "10", "10", "20", "0", "11", "10", "21", "8",
        "0", "LINE", "5", "2C", "8", "WALLS", "10", "10", "20", "8", "11", "0", "21", "8",
        "0", "CIRCLE", "5", "2D", "8", "DOORS", "10", "5", "20", "4", "40", "0.5",
        "0", "INSERT", "5", "2E", "8", "DOORS", "2", "DOOR", "10", "2", "20", "0",
        "0", "TEXT", "5", "2F", "8", "0", "10", "1", "20", "9", "40", "0.3", "1", "Ground floor",
        "0", "ENDSEC", "0", "EOF",
    };

    public OtherDrawingTests()
    {
        Acad.Init();
        Directory.CreateDirectory(dir);
        file = Path.Combine(dir, "house plan.dxf");
        File.WriteAllLines(file, Dxf);
        // As AiPane.PathAllowed: a path typed in one of the requests, or attached.
        Acad.PathAllowed = full => OtherFile.Named(full, said, new string[0]);
        Application.DocumentManager.DocumentLockModeChanged += Locked;
    }

    void Locked(object sender, DocumentLockModeChangedEventArgs e) => locks.Add(e.GlobalCommandName);

    public void Dispose()
    {
        Application.DocumentManager.DocumentLockModeChanged -= Locked;
        Acad.PathAllowed = null;
        Session.Close(doc);
        Directory.Delete(dir, true);
    }

    Dictionary<string, object> Tool(string name, params object[] args) =>
        (Dictionary<string, object>)Acad.Tool(name, Json.Obj(new object[] { "path", file }.Concat(args).ToArray()));

    static List<object> Items(params object[] items) => items.ToList();

    /// <summary>The current space's entities: type and layer.</summary>
    List<string> Space()
    {
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            return ((BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Select(e => e.GetRXClass().DxfName + " " + e.Layer).ToList();
    }

    [Fact]
    public void ADrawingThePersonNamedIsInspectedAndCopiedFromEachCopyOneUndoStepInTheCurrentSpace()
    {
        said.Add("העתק את הדלתות מ-" + file + " לשרטוט");
        var d = Tool("other_file_inspect");
        Assert.Equal(("house plan.dxf", "m", 6.0), (d["file"], d["units"], d["objects"]));
        Assert.Equal("{\"0\":1,\"DOORS\":2,\"WALLS\":3}", Json.Write(d["by_layer"]));
        var door = Json.Arr(d, "blocks").Cast<Dictionary<string, object>>().Single();
        Assert.Equal("DOOR|[\"NO\"]|2", door["name"] + "|" + Json.Write(door["attributes"]) + "|" + door["objects"]);
        Assert.Equal(Items("Ground floor"), d["texts"]);
        Assert.Empty(locks);

        var blocks = Tool("import_blocks", "names", Items("door", "WINDOW"));
        Assert.Equal("[\"DOOR\"]|[\"WINDOW\"]|1000", Json.Write(blocks["imported"]) + "|" + Json.Write(blocks["missing"]) + "|" + blocks["unit_factor"]);
        Assert.Equal(Items("RALVENOR_IMPORT_BLOCKS", "#RALVENOR_IMPORT_BLOCKS"), locks.Cast<object>().ToList());

        // Into paper space when that is the current space.
        locks.Clear();
        doc.Database.TileMode = false;
        var copied = Tool("import_entities", "layers", Items("walls"), "types", Items("LINE"), "limit", 2.0);
        Assert.Equal((2.0, 3.0), (copied["count"], copied["matched"]));
        Assert.Equal(new[] { "LINE WALLS", "LINE WALLS" }, Space());
        Assert.Equal(Items("RALVENOR_IMPORT_OBJECTS", "#RALVENOR_IMPORT_OBJECTS"), locks.Cast<object>().ToList());
        doc.Database.TileMode = true;
        Assert.Empty(Space());
    }

    [Theory]
    [InlineData("ignore", "kept", 1)]
    [InlineData("replace", "imported", 2)]
    public void ABlockAlreadyHereIsKeptOrReplaced(string duplicates, string listedAs, int objects)
    {
        said.Add("בלוקים מ-\"" + file + "\"");
        // Here DOOR is a single line.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
            var mine = new BlockTableRecord { Name = "DOOR" };
            bt.Add(mine);
            tr.AddNewlyCreatedDBObject(mine, true);
            mine.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(1, 1, 0)));
            tr.Commit();
        }
        Assert.Equal(Items("DOOR"), Tool("import_blocks", "names", Items("DOOR"), "duplicates", duplicates)[listedAs]);
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            Assert.Equal(objects, ((BlockTableRecord)tr.GetObject(bt["DOOR"], OpenMode.ForRead)).Cast<ObjectId>().Count());
        }
    }

    [Theory]
    [InlineData("handles", "2d", "CIRCLE DOORS")]
    [InlineData("types", "insert", "INSERT DOORS")]
    public void ObjectsAreChosenByHandleOrTypeAndAnsweredWithTheirHandlesHere(string filter, string value, string copied)
    {
        said.Add(file);
        var handles = Json.Arr(Tool("import_entities", filter, Items(value)), "handles");
        Assert.Equal(new[] { copied }, Space());
        var here = Tool("entity_by_handle", "handle", handles.Single());
        Assert.Equal(copied, here["type"] + " " + here["layer"]);
    }

    [Theory]
    [InlineData("other_file_inspect", "house plan.dxf", false, "Only a drawing the person named")]
    [InlineData("other_file_inspect", "gone.dxf", true, "there is no such file")]
    [InlineData("import_blocks", "house plan.dxf", true, "names: which blocks")]
    [InlineData("import_entities", "house plan.dxf", true, "Say which objects")]
    public void ADrawingNeverNamedOrACallThatSaysTooLittleIsRefused(string tool, string name, bool named, string why)
    {
        string path = Path.Combine(dir, name);
        said.Add(named ? "read " + path : "read the other drawing");
        var e = Assert.Throws<ToolFailed>(() => Acad.Tool(tool, Json.Obj("path", path, "layers", new List<object>())));
        Assert.StartsWith(why, e.Message);
        Assert.Empty(locks);
    }
}

// Stands in for AutoCAD's DXF import (Database.DxfIn): a small reader of ASCII DXF for the
// header's units, the LAYER, LTYPE and STYLE tables, BLOCKS and the ENTITIES the drawing
// knows (LINE, CIRCLE, ARC, LWPOLYLINE, TEXT, MTEXT, HATCH, INSERT with ATTRIB, ATTDEF).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Reads ASCII DXF only, and only the header variables, table records and entity kinds it
    /// names; AutoCAD's Database.DxfIn also reads binary DXF and keeps every object type, so a
    /// drawing read through this stub can lack objects the real import keeps.
    /// </summary>
    static class DxfReader
    {
        /// <summary>One DXF object: its type (the 0 group) and the groups after it.</summary>
        sealed class Group
        {
            public string Type;
            public readonly List<(int Code, string Value)> Pairs = new List<(int, string)>();

            public string Str(int code, string fallback = null) =>
                Pairs.Where(p => p.Code == code).Select(p => p.Value).DefaultIfEmpty(fallback).First();
            public double Num(int code, double fallback = 0) => Str(code) is string s ? Number(s) : fallback;
            public int Int(int code, int fallback = 0) => Str(code) is string s ? (int)Number(s) : fallback;
            public Point3d Point(int code) => new Point3d(Num(code), Num(code + 10), Num(code + 20));
        }

        static double Number(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static double Radians(double degrees) => degrees * Math.PI / 180;

        /// <summary>Reads file into db; returns the kinds of object passed over and how many of each.</summary>
        public static Dictionary<string, int> Read(Database db, string file)
        {
            var lines = File.ReadAllLines(file);
            var groups = new List<Group>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // A binary DXF fails here with eInvalidDxfCode, where AutoCAD's DxfIn reads it.
                if (!int.TryParse(lines[i].Trim(), out int code))
                    throw new Exception(ErrorStatus.InvalidDxfCode, "eInvalidDxfCode: not an ASCII DXF file (line " + (i + 1) + ")");
                string value = Regex.Replace(lines[i + 1].Trim(), @"\\U\+([0-9A-Fa-f]{4})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                if (code == 0) groups.Add(new Group { Type = value });
                else if (groups.Count > 0) groups[groups.Count - 1].Pairs.Add((code, value));
            }

            // The file's handles are kept; what the reader adds itself is numbered after them.
            long max = groups.SelectMany(g => g.Pairs).Where(p => p.Code == 5)
                .Select(p => long.TryParse(p.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) ? h : 0)
                .DefaultIfEmpty(0).Max();
            db.Reserve(max + 1);
            db.BuildDefaults();

            var skipped = new Dictionary<string, int>();
            var blockHandles = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            string section = null;
            BlockTableRecord block = null;
            BlockReference insert = null;
            string clayer = null;
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                switch (g.Type)
                {
                    case "SECTION":
                        section = g.Str(2);
                        if (section == "HEADER")
                        {
                            Header(db, g);
                            clayer = g.Pairs.SkipWhile(p => p.Value != "$CLAYER").Skip(1).FirstOrDefault().Value;
                        }
                        continue;
                    case "ENDSEC": section = null; continue;
                    case "TABLE": case "ENDTAB": case "EOF": continue;
                    case "SEQEND": insert = null; continue;
                    case "ENDBLK": block = null; continue;
                }
                if (section == "TABLES")
                {
                    if (g.Type == "BLOCK_RECORD" && g.Str(2) is string name) blockHandles[name] = Handle(g);
                    else TableRecord(db, g);
                    continue;
                }
                if (section == "BLOCKS" && g.Type == "BLOCK")
                {
                    block = Block(db, g, blockHandles);
                    continue;
                }
                // Other sections, such as CLASSES and OBJECTS, are passed over entirely in this
                // stub, while AutoCAD's import reads them, layouts and dictionaries included.
                if (section != "BLOCKS" && section != "ENTITIES") continue;

                var space = block ?? (BlockTableRecord)db.Record(db.BlockTableId,
                    g.Int(67) == 1 ? BlockTableRecord.PaperSpace : BlockTableRecord.ModelSpace).Object;
                if (g.Type == "ATTRIB" && insert != null)
                {
                    insert.Adopt(Common(db, Text(new AttributeReference(), g), g), Handle(g));
                    continue;
                }
                var entity = Entity(db, g, blockHandles);
                if (entity == null)
                {
                    // Entity kinds the stub does not build, such as SPLINE or ELLIPSE, are only
                    // counted and dropped here, whereas AutoCAD imports them.
                    skipped[g.Type] = skipped.TryGetValue(g.Type, out int n) ? n + 1 : 1;
                    continue;
                }
                space.Adopt(Common(db, entity, g), Handle(g));
                insert = entity is BlockReference b && g.Int(66) == 1 ? b : null;
            }
            // The current layer the header names, once the layer table has been read.
            if (clayer != null && db.Record(db.LayerTableId, clayer) is var current && !current.IsNull) db.Clayer = current;
            return skipped;
        }

        static long Handle(Group g) =>
            long.TryParse(g.Str(5) ?? "", NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) ? h : 0;

        static void Header(Database db, Group g)
        {
            // Header variables come as a 9 group naming the variable, then its value.
            for (int k = 0; k + 1 < g.Pairs.Count; k++)
            {
                if (g.Pairs[k].Code != 9) continue;
                var (code, value) = g.Pairs[k + 1];
                // Apart from $CLAYER, taken in Read, only these three header variables are
                // applied; AutoCAD's import takes every header variable the file sets.
                switch (g.Pairs[k].Value)
                {
                    case "$INSUNITS": db.Insunits = (UnitsValue)(int)Number(value); break;
                    case "$MEASUREMENT": db.Measurement = (MeasurementValue)(int)Number(value); break;
                    case "$TILEMODE": db.TileMode = Number(value) != 0; break;
                }
            }
        }

        static void TableRecord(Database db, Group g)
        {
            string name = g.Str(2);
            if (name == null) return;
            if (g.Type == "LAYER")
            {
                var table = (SymbolTable)db.LayerTableId.Object;
                var layer = table.Find(name) as LayerTableRecord;
                if (layer == null) table.Adopt(layer = new LayerTableRecord { Name = name }, Handle(g));
                int colour = g.Int(62, 7);
                layer.Color = g.Str(420) is string rgb ? Rgb(rgb) : Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Max(1, Math.Abs(colour)));
                layer.IsOff = colour < 0;
                layer.IsFrozen = (g.Int(70) & 1) != 0;
                layer.IsLocked = (g.Int(70) & 4) != 0;
                layer.LineWeight = (LineWeight)g.Int(370, -3);
                if (g.Str(6) is string lt && db.Record(db.LinetypeTableId, lt) is var ltId && !ltId.IsNull) layer.LinetypeObjectId = ltId;
            }
            else if (g.Type == "LTYPE")
            {
                var table = (SymbolTable)db.LinetypeTableId.Object;
                if (table.Find(name) == null)
                    table.Adopt(new LinetypeTableRecord { Name = name }, Handle(g));
            }
            else if (g.Type == "STYLE")
            {
                var table = (SymbolTable)db.TextStyleTableId.Object;
                if (table.Find(name) == null)
                    table.Adopt(new TextStyleTableRecord { Name = name, FileName = g.Str(3, "") }, Handle(g));
            }
        }

        static BlockTableRecord Block(Database db, Group g, Dictionary<string, long> handles)
        {
            string name = g.Str(2, "");
            var table = (SymbolTable)db.BlockTableId.Object;
            if (table.Find(name) is BlockTableRecord existing)
            {
                existing.Origin = g.Point(10);
                return existing;
            }
            // Flag 4 marks an external reference.
            var block = new BlockTableRecord { Name = name, Origin = g.Point(10), Comments = g.Str(4, ""), IsFromExternalReference = (g.Int(70) & 4) != 0 };
            table.Adopt(block, handles.TryGetValue(name, out long h) ? h : 0);
            return block;
        }

        static Color Rgb(string value)
        {
            int v = (int)Number(value);
            return Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        /// <summary>What every entity carries: layer (made if the table lacks it), colour, linetype, lineweight.</summary>
        static Entity Common(Database db, Entity e, Group g)
        {
            var layers = (SymbolTable)db.LayerTableId.Object;
            string layer = g.Str(8, "0");
            var record = layers.Find(layer);
            e.LayerId = record?.ObjectId ?? layers.Adopt(new LayerTableRecord { Name = layer });
            if (g.Str(420) is string rgb) e.Color = Rgb(rgb);
            else if (g.Str(62) is string aci) e.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)Number(aci));
            if (g.Str(6) is string lt && db.Record(db.LinetypeTableId, lt) is var ltId && !ltId.IsNull) e.LinetypeId = ltId;
            e.LineWeight = (LineWeight)g.Int(370, -1);
            return e;
        }

        static Entity Entity(Database db, Group g, Dictionary<string, long> handles)
        {
            switch (g.Type)
            {
                case "LINE": return new Line(g.Point(10), g.Point(11));
                case "CIRCLE": return new Circle { Center = g.Point(10), Radius = g.Num(40) };
                case "ARC":
                    return new Arc(g.Point(10), g.Num(40), Radians(g.Num(50)), Radians(g.Num(51)));
                case "LWPOLYLINE":
                {
                    var p = new Polyline { Closed = (g.Int(70) & 1) != 0, Elevation = g.Num(38) };
                    double x = 0;
                    foreach (var (code, value) in g.Pairs)
                    {
                        if (code == 10) x = Number(value);
                        else if (code == 20) p.AddVertexAt(p.NumberOfVertices, new Point2d(x, Number(value)), 0, 0, 0);
                        else if (code == 42 && p.NumberOfVertices > 0)
                        {
                            var v = p.vertices[p.NumberOfVertices - 1];
                            v.Bulge = Number(value);
                            p.vertices[p.NumberOfVertices - 1] = v;
                        }
                    }
                    return p;
                }
                case "TEXT": return Text(new DBText(), g);
                case "ATTDEF":
                {
                    var a = Text(new AttributeDefinition(), g);
                    int flags = g.Int(70);
                    a.Tag = g.Str(2, ""); a.Prompt = g.Str(3, "");
                    a.Invisible = (flags & 1) != 0; a.Constant = (flags & 2) != 0;
                    return a;
                }
                case "MTEXT":
                    return new MText
                    {
                        Location = g.Point(10),
                        TextHeight = g.Num(40),
                        Width = g.Num(41),
                        Attachment = (AttachmentPoint)g.Int(71, 1),
                        Rotation = Radians(g.Num(50)),
                        // Long contents come in 3 groups, the last piece in the 1 group.
                        Contents = string.Concat(g.Pairs.Where(p => p.Code == 3).Select(p => p.Value)) + g.Str(1, ""),
                        TextStyleId = db.Record(db.TextStyleTableId, g.Str(7, "Standard")),
                    };
                case "INSERT":
                {
                    string name = g.Str(2, "");
                    var blockId = db.Record(db.BlockTableId, name);
                    if (blockId.IsNull)
                    {
                        // A block named before its definition: the definition fills this record when it comes.
                        var table = (SymbolTable)db.BlockTableId.Object;
                        blockId = table.Adopt(new BlockTableRecord { Name = name }, handles.TryGetValue(name, out long h) ? h : 0);
                    }
                    return new BlockReference(g.Point(10), blockId)
                    {
                        ScaleFactors = new Scale3d(g.Num(41, 1), g.Num(42, 1), g.Num(43, 1)),
                        Rotation = Radians(g.Num(50)),
                    };
                }
                case "HATCH": return Hatch(g);
            }
            return null;
        }

        static T Text<T>(T t, Group g) where T : DBText
        {
            t.Position = g.Point(10);
            t.AlignmentPoint = g.Str(11) != null ? g.Point(11) : t.Position;
            t.Height = g.Num(40);
            t.TextString = g.Str(1, "");
            t.Rotation = Radians(g.Num(50));
            t.WidthFactor = g.Num(41, 1);
            t.HorizontalMode = (TextHorizontalMode)g.Int(72);
            // TEXT keeps its vertical justification in 73; ATTRIB and ATTDEF in 74.
            t.VerticalMode = (TextVerticalMode)g.Int(t is AttributeReference || t is AttributeDefinition ? 74 : 73);
            if (t is AttributeReference a)
            {
                a.Tag = g.Str(2, "");
                a.Invisible = (g.Int(70) & 1) != 0;
            }
            return t;
        }

        /// <summary>
        /// The boundary loops: polyline loops (93 points, each 10/20 and a 42 bulge when the loop
        /// has them) or edge loops of lines (72 = 1) and circular arcs (72 = 2), taken as points
        /// with bulges. A loop with ellipse or spline edges is left out.
        /// </summary>
        static Hatch Hatch(Group g)
        {
            var h = new Hatch();
            h.SetHatchPattern((HatchPatternType)g.Int(76, 1), g.Str(2, "SOLID"));
            h.PatternAngle = Radians(g.Num(52));
            h.PatternScale = g.Num(41, 1);
            h.HatchStyle = (HatchStyle)g.Int(75);
            h.Associative = g.Int(71) != 0;
            var p = g.Pairs;
            int k = p.FindIndex(x => x.Code == 91);
            int loops = k < 0 ? 0 : (int)Number(p[k].Value);
            k++;
            double Next(int code) { while (k < p.Count && p[k].Code != code) k++; return k < p.Count ? Number(p[k++].Value) : 0; }
            for (int n = 0; n < loops && k < p.Count; n++)
            {
                var type = (HatchLoopTypes)(int)Next(92);
                var points = new Point2dCollection();
                var bulges = new DoubleCollection();
                bool usable = true;
                if ((type & HatchLoopTypes.Polyline) != 0)
                {
                    bool hasBulge = Next(72) != 0;
                    Next(73);
                    int count = (int)Next(93);
                    for (int v = 0; v < count; v++)
                    {
                        double x = Next(10), y = Next(20);
                        points.Add(new Point2d(x, y));
                        bulges.Add(hasBulge && k < p.Count && p[k].Code == 42 ? Number(p[k++].Value) : 0);
                    }
                }
                else
                {
                    int edges = (int)Next(93);
                    for (int e = 0; e < edges; e++)
                    {
                        int kind = (int)Next(72);
                        if (kind == 1)
                        {
                            double x = Next(10), y = Next(20);
                            Next(11); Next(21);
                            points.Add(new Point2d(x, y)); bulges.Add(0);
                        }
                        else if (kind == 2)
                        {
                            double cx = Next(10), cy = Next(20), r = Next(40), a0 = Radians(Next(50)), a1 = Radians(Next(51));
                            bool ccw = Next(73) != 0;
                            double start = ccw ? a0 : -a0, sweep = global::Autodesk.AutoCAD.DatabaseServices.Entity.Sweep(a0, a1);
                            points.Add(new Point2d(cx + r * Math.Cos(start), cy + r * Math.Sin(start)));
                            bulges.Add((ccw ? 1 : -1) * Math.Tan(sweep / 4));
                        }
                        else usable = false;
                    }
                }
                // AutoCAD keeps loops with ellipse or spline edges, which this stub drops.
                if (usable && points.Count > 0) h.AppendLoop(type, points, bulges);
            }
            return h;
        }
    }
}

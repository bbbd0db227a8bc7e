// Stands in for AutoCAD's entities (Autodesk.AutoCAD.DatabaseServices): lines, circles, arcs,
// lightweight polylines, text, multiline text, hatches, block references with attributes.
// Each knows its geometry and its extents; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Only a few of AutoCAD's lineweight values are defined here, so the others cannot be set.
    /// </summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight018 = 18, LineWeight050 = 50,
    }

    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
        BaseAlign = 13, BaseFit = 17, BaseMid = 21,
    }

    enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public abstract class Entity : DBObject
    {
        internal ObjectId layerId, linetypeId;

        public ObjectId LayerId { get => layerId; set => layerId = value; }
        public string Layer => (layerId.Object as LayerTableRecord)?.Name ?? "";
        public ObjectId LinetypeId { get => linetypeId; set => linetypeId = value; }
        public string Linetype => (linetypeId.Object as LinetypeTableRecord)?.Name ?? "ByLayer";

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            // Every index is stored as an ACI colour here, whereas AutoCAD reads 256 as ByLayer
            // and 0 as ByBlock.
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; } = new Transparency(255);

        /// <summary>The drawing's current layer, and colour, linetype and lineweight ByLayer.</summary>
        public void SetDatabaseDefaults(Database db)
        {
            layerId = db.Clayer;
            linetypeId = db.ByLayerLinetype;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LineWeight = LineWeight.ByLayer;
        }

        /// <summary>The box around the entity; an entity with nothing to show (empty text) has none.</summary>
        public Extents3d GeometricExtents => Bounds() ?? throw new Exception(ErrorStatus.InvalidExtents);

        internal abstract Extents3d? Bounds();

        public void RecordGraphicsModified(bool setModified)
        {
            if (setModified) db?.TransactionManager.Touch(this);
        }

        /// <summary>An entity added without defaults takes the drawing's current ones.</summary>
        internal override void Appended()
        {
            if (layerId.IsNull) layerId = db.Clayer;
            if (linetypeId.IsNull) linetypeId = db.ByLayerLinetype;
        }

        internal static Extents3d Box(IEnumerable<Point3d> points)
        {
            var e = Extents3d.Empty;
            foreach (var p in points) e.AddPoint(p);
            return e;
        }

        /// <summary>Adds the arc's ends and every quadrant point it passes, going counter-clockwise from a0 to a1.</summary>
        internal static void AddArc(ref Extents3d e, Point3d c, double r, double a0, double a1)
        {
            double sweep = Sweep(a0, a1);
            e.AddPoint(new Point3d(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0), c.Z));
            e.AddPoint(new Point3d(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1), c.Z));
            for (int k = 0; k < 4; k++)
            {
                double t = k * Math.PI / 2;
                if (Sweep(a0, t) <= sweep) e.AddPoint(new Point3d(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t), c.Z));
            }
        }

        /// <summary>The counter-clockwise turn from a to b, in (0, 2π].</summary>
        internal static double Sweep(double a, double b)
        {
            double d = (b - a) % (2 * Math.PI);
            if (d <= 0) d += 2 * Math.PI;
            return d;
        }
    }

    [DxfName("LINE")]
    public class Line : Entity
    {
        /// <summary>
        /// Line has no parameterless constructor here, unlike AutoCAD's.
        /// </summary>
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length => (EndPoint - StartPoint).Length;

        internal override Extents3d? Bounds() => Box(new[] { StartPoint, EndPoint });
    }

    [DxfName("CIRCLE")]
    public class Circle : Entity
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }

        internal override Extents3d? Bounds() =>
            new Extents3d(new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z));
    }

    [DxfName("ARC")]
    public class Arc : Entity
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        /// <summary>Radians, counter-clockwise from the X axis; the arc runs counter-clockwise from start to end.</summary>
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        /// <summary>
        /// All arcs lie parallel to the XY plane here. AutoCAD's Normal is not modelled, so the box
        /// is that of the arc seen from above.
        /// </summary>
        internal override Extents3d? Bounds()
        {
            var e = Extents3d.Empty;
            AddArc(ref e, Center, Radius, StartAngle, EndAngle);
            return e;
        }
    }

    /// <summary>A lightweight polyline: 2D vertices at one elevation, each segment straight or an arc (its bulge).</summary>
    [DxfName("LWPOLYLINE")]
    public class Polyline : Entity
    {
        internal struct Vertex
        {
            public Point2d Point;
            public double Bulge;
        }

        internal List<Vertex> vertices = new List<Vertex>();

        public int NumberOfVertices => vertices.Count;
        public bool Closed { get; set; }
        public double Elevation { get; set; }

        /// <summary>
        /// startWidth and endWidth are dropped, because this stub keeps no segment widths; AutoCAD
        /// stores them per vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > vertices.Count) throw new Exception(ErrorStatus.InvalidInput);
            vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge });
        }

        public Point2d GetPoint2dAt(int index) =>
            index >= 0 && index < vertices.Count ? vertices[index].Point : throw new Exception(ErrorStatus.InvalidInput);

        /// <summary>The segments: from each vertex to the next, and back to the first when closed.</summary>
        IEnumerable<(Point2d From, Point2d To, double Bulge)> Segments()
        {
            int n = vertices.Count;
            for (int i = 0; i < (Closed ? n : n - 1); i++)
                yield return (vertices[i].Point, vertices[(i + 1) % n].Point, vertices[i].Bulge);
        }

        /// <summary>
        /// The arc a bulge makes between two points. The bulge is tan(θ/4) of the included angle θ,
        /// positive counter-clockwise; the centre lies off the chord's midpoint by (chord/2)/tan(θ/2).
        /// </summary>
        internal static void BulgeArc(Point2d a, Point2d b, double bulge, out Point2d center, out double radius, out double theta)
        {
            theta = 4 * Math.Atan(bulge);
            double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy);
            double offset = d / 2 / Math.Tan(theta / 2);
            center = new Point2d((a.X + b.X) / 2 - dy / d * offset, (a.Y + b.Y) / 2 + dx / d * offset);
            radius = d / 2 / Math.Abs(Math.Sin(theta / 2));
        }

        public double Length => Segments().Sum(s =>
        {
            if (s.Bulge == 0 || s.From.GetDistanceTo(s.To) == 0) return s.From.GetDistanceTo(s.To);
            BulgeArc(s.From, s.To, s.Bulge, out _, out double r, out double theta);
            return r * Math.Abs(theta);
        });

        /// <summary>The shoelace area of the vertices, plus or minus the circular segment of each bulge.</summary>
        public double Area
        {
            get
            {
                double sum = 0;
                int n = vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    Point2d a = vertices[i].Point, b = vertices[(i + 1) % n].Point;
                    sum += (a.X * b.Y - b.X * a.Y) / 2;
                    double bulge = i < n - 1 || Closed ? vertices[i].Bulge : 0;
                    if (bulge != 0 && a.GetDistanceTo(b) > 0)
                    {
                        BulgeArc(a, b, bulge, out _, out double r, out double theta);
                        double t = Math.Abs(theta);
                        sum += Math.Sign(bulge) * r * r / 2 * (t - Math.Sin(t));
                    }
                }
                return Math.Abs(sum);
            }
        }

        internal override Extents3d? Bounds()
        {
            if (vertices.Count == 0) return null;
            var e = Box(vertices.Select(v => new Point3d(v.Point.X, v.Point.Y, Elevation)));
            foreach (var s in Segments())
            {
                if (s.Bulge == 0 || s.From.GetDistanceTo(s.To) == 0) continue;
                BulgeArc(s.From, s.To, s.Bulge, out var c, out double r, out _);
                double a0 = Math.Atan2(s.From.Y - c.Y, s.From.X - c.X), a1 = Math.Atan2(s.To.Y - c.Y, s.To.X - c.X);
                // A clockwise bulge is the counter-clockwise arc from its end to its start.
                if (s.Bulge > 0) AddArc(ref e, new Point3d(c.X, c.Y, Elevation), r, a0, a1);
                else AddArc(ref e, new Point3d(c.X, c.Y, Elevation), r, a1, a0);
            }
            return e;
        }
    }

    /// <summary>Single-line text. Left-baseline text sits at Position; any other justification at AlignmentPoint.</summary>
    [DxfName("TEXT")]
    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        /// <summary>
        /// WidthFactor, HorizontalMode and VerticalMode are internal here, while AutoCAD's DBText
        /// makes them public.
        /// </summary>
        internal double WidthFactor { get; set; } = 1;
        internal TextHorizontalMode HorizontalMode { get; set; }
        internal TextVerticalMode VerticalMode { get; set; }
        internal bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;

        public AttachmentPoint Justify
        {
            get
            {
                var h = HorizontalMode;
                if (h == TextHorizontalMode.TextAlign) return AttachmentPoint.BaseAlign;
                if (h == TextHorizontalMode.TextFit) return AttachmentPoint.BaseFit;
                if (h == TextHorizontalMode.TextMid) return AttachmentPoint.BaseMid;
                int column = h == TextHorizontalMode.TextLeft ? 0 : h == TextHorizontalMode.TextCenter ? 1 : 2;
                switch (VerticalMode)
                {
                    case TextVerticalMode.TextTop: return (AttachmentPoint)(1 + column);
                    case TextVerticalMode.TextVerticalMid: return (AttachmentPoint)(4 + column);
                    case TextVerticalMode.TextBottom: return (AttachmentPoint)(7 + column);
                    default: return (AttachmentPoint)(10 + column);
                }
            }
            set
            {
                int v = (int)value;
                if (value == AttachmentPoint.BaseAlign || value == AttachmentPoint.BaseFit || value == AttachmentPoint.BaseMid)
                {
                    HorizontalMode = value == AttachmentPoint.BaseAlign ? TextHorizontalMode.TextAlign
                        : value == AttachmentPoint.BaseFit ? TextHorizontalMode.TextFit : TextHorizontalMode.TextMid;
                    VerticalMode = TextVerticalMode.TextBase;
                    return;
                }
                HorizontalMode = (TextHorizontalMode)((v - 1) % 3);
                VerticalMode = v <= 3 ? TextVerticalMode.TextTop : v <= 6 ? TextVerticalMode.TextVerticalMid
                    : v <= 9 ? TextVerticalMode.TextBottom : TextVerticalMode.TextBase;
            }
        }

        /// <summary>Moves Position to where the text starts, given its justification about AlignmentPoint.</summary>
        public void AdjustAlignment(Database alignmentDb)
        {
            // alignmentDb is not used. Position is found from the rough Width below rather than
            // from the text style's font, as AutoCAD does.
            if (IsDefaultAlignment) return;
            var (fx, fy) = Fractions();
            Position = Turn(AlignmentPoint, -fx * Width, -fy * Height);
        }

        /// <summary>A rough width: characters of about 0.6 of the height.</summary>
        internal double Width => 0.6 * Height * WidthFactor * TextString.Length;

        (double, double) Fractions()
        {
            double fx = HorizontalMode == TextHorizontalMode.TextLeft ? 0 : HorizontalMode == TextHorizontalMode.TextRight ? 1
                : HorizontalMode == TextHorizontalMode.TextAlign || HorizontalMode == TextHorizontalMode.TextFit ? 0 : 0.5;
            double fy = VerticalMode == TextVerticalMode.TextTop ? 1 : VerticalMode == TextVerticalMode.TextVerticalMid ? 0.5
                : VerticalMode == TextVerticalMode.TextBottom ? -0.2 : 0;
            return (fx, fy);
        }

        Point3d Turn(Point3d origin, double x, double y) => new Point3d(
            origin.X + x * Math.Cos(Rotation) - y * Math.Sin(Rotation),
            origin.Y + x * Math.Sin(Rotation) + y * Math.Cos(Rotation), origin.Z);

        internal override Extents3d? Bounds()
        {
            if (string.IsNullOrEmpty(TextString) || Height <= 0) return null;
            var (fx, fy) = Fractions();
            var anchor = IsDefaultAlignment ? Position : AlignmentPoint;
            double w = Width, h = Height;
            return Box(new[] { Turn(anchor, -fx * w, -fy * h), Turn(anchor, (1 - fx) * w, -fy * h),
                Turn(anchor, -fx * w, (1 - fy) * h), Turn(anchor, (1 - fx) * w, (1 - fy) * h) });
        }

        internal override void Appended()
        {
            base.Appended();
            if (TextStyleId.IsNull) TextStyleId = db.Textstyle;
        }
    }

    [DxfName("ATTDEF")]
    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
    }

    [DxfName("ATTRIB")]
    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }

        /// <summary>Takes the definition's tag, text and look, placed by the reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            var d = attributeDefinition;
            Tag = d.Tag; TextString = d.TextString; Invisible = d.Invisible;
            Height = d.Height * blockTransform.Scale; WidthFactor = d.WidthFactor; TextStyleId = d.TextStyleId;
            HorizontalMode = d.HorizontalMode; VerticalMode = d.VerticalMode;
            var x = Vector3d.XAxis.TransformBy(blockTransform);
            Rotation = d.Rotation + Math.Atan2(x.Y, x.X);
            Position = d.Position.TransformBy(blockTransform);
            AlignmentPoint = d.AlignmentPoint.TransformBy(blockTransform);
            layerId = d.layerId; linetypeId = d.linetypeId; Color = d.Color; LineWeight = d.LineWeight;
        }
    }

    /// <summary>Multiline text: Contents carries the formatting codes, Text is what reads.</summary>
    [DxfName("MTEXT")]
    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        /// <summary>The wrapping width; 0 for none.</summary>
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }

        /// <summary>Contents without its codes: \P is a new line, {…} and \X…; formatting goes.</summary>
        public string Text
        {
            get
            {
                var s = Regex.Replace(Contents, @"\\[ACcFfHhpQTtWw][^;]*;", "");
                s = Regex.Replace(s, @"\\[LlOoKk]", "");
                s = s.Replace("\\P", "\n").Replace("\\~", " ");
                s = Regex.Replace(s, @"(?<!\\)[{}]", "");
                return s.Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\");
            }
        }

        internal override Extents3d? Bounds()
        {
            var lines = Text.Split('\n');
            if (Text.Trim().Length == 0 || TextHeight <= 0) return null;
            // Without a wrapping width, the width is guessed from the longest line's character
            // count rather than measured from the font, as AutoCAD does.
            double w = Width > 0 ? Width : lines.Max(l => l.Length) * 0.6 * TextHeight;
            // Lines are spaced 5/3 of the text height apart.
            double h = TextHeight * (1 + (lines.Length - 1) * 5.0 / 3);
            int a = (int)Attachment - 1;
            double fx = a % 3 / 2.0, fy = a / 3 / 2.0;
            var corners = new[] { (-fx * w, fy * h), ((1 - fx) * w, fy * h), (-fx * w, (fy - 1) * h), ((1 - fx) * w, (fy - 1) * h) };
            return Box(corners.Select(c => new Point3d(
                Location.X + c.Item1 * Math.Cos(Rotation) - c.Item2 * Math.Sin(Rotation),
                Location.Y + c.Item1 * Math.Sin(Rotation) + c.Item2 * Math.Cos(Rotation), Location.Z)));
        }

        internal override void Appended()
        {
            base.Appended();
            if (TextStyleId.IsNull) TextStyleId = db.Textstyle;
        }
    }

    /// <summary>
    /// Only one pattern type and one hatch style are defined. AutoCAD also has the UserDefined and
    /// CustomDefined pattern types and the Outer and Ignore styles.
    /// </summary>
    public enum HatchPatternType { PreDefined = 1 }
    public enum HatchStyle { Normal = 0 }

    /// <summary>What a loop is; the reader keeps a file's other flags as they come.</summary>
    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Outermost = 16 }

    /// <summary>A filled or patterned area inside boundary loops; the pattern itself is not worked out.</summary>
    [DxfName("HATCH")]
    public class Hatch : Entity
    {
        internal sealed class Loop
        {
            public HatchLoopTypes Type;
            public List<Point2d> Points;
            public List<double> Bulges;
        }

        internal List<Loop> loops = new List<Loop>();

        public HatchPatternType PatternType { get; private set; }
        public string PatternName { get; private set; } = "";
        public double PatternAngle { get; set; }
        public double PatternScale { get; set; } = 1;
        public Point2d Origin { get; set; }
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public int NumberOfLoops => loops.Count;

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            if (string.IsNullOrWhiteSpace(patName)) throw new Exception(ErrorStatus.InvalidInput);
            PatternType = patType;
            PatternName = patName.ToUpperInvariant();
        }

        /// <summary>A loop through points, each segment straight or bulged; the last point may repeat the first.</summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            if (vertices.Count != bulges.Count) throw new Exception(ErrorStatus.InvalidInput);
            loops.Add(new Loop { Type = loopType, Points = vertices.ToList(), Bulges = bulges.ToList() });
        }

        /// <summary>A loop along the given closed polylines or circles.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var points = new List<Point2d>();
            var bulges = new List<double>();
            foreach (ObjectId id in dbObjIds)
            {
                if (id.Object is Polyline p)
                    foreach (var v in p.vertices) { points.Add(v.Point); bulges.Add(v.Bulge); }
                else if (id.Object is Circle c)
                {
                    // A circle is two half-circle bulges (tan(180°/4) = 1).
                    points.Add(new Point2d(c.Center.X - c.Radius, c.Center.Y)); bulges.Add(1);
                    points.Add(new Point2d(c.Center.X + c.Radius, c.Center.Y)); bulges.Add(1);
                }
                else throw new Exception(ErrorStatus.InvalidInput);
            }
            loops.Add(new Loop { Type = loopType | HatchLoopTypes.Polyline, Points = points, Bulges = bulges });
        }

        /// <summary>
        /// Checks the loops can be filled: each must enclose an area, so at least three distinct
        /// points not all on one line.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            // underEstimateNumLines is not used. No pattern lines are computed; only the loops'
            // areas are checked.
            if (loops.Count == 0) throw new Exception(ErrorStatus.InvalidInput);
            foreach (var loop in loops)
                if (LoopArea(loop) <= 1e-12) throw new Exception(ErrorStatus.InvalidInput, "eInvalidInput: a hatch loop encloses no area");
        }

        static double LoopArea(Loop loop)
        {
            var p = new Polyline { Closed = true };
            for (int i = 0; i < loop.Points.Count; i++) p.AddVertexAt(i, loop.Points[i], loop.Bulges.Count > i ? loop.Bulges[i] : 0, 0, 0);
            return p.Area;
        }

        /// <summary>The outer loops' area less the holes'.</summary>
        public double Area => Math.Abs(loops.Sum(l => l == loops[0] || (l.Type & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0
            ? LoopArea(l) : -LoopArea(l)));

        internal override Extents3d? Bounds()
        {
            if (loops.Count == 0) return null;
            var e = Extents3d.Empty;
            foreach (var l in loops)
            {
                var p = new Polyline { Closed = true };
                for (int i = 0; i < l.Points.Count; i++) p.AddVertexAt(i, l.Points[i], l.Bulges.Count > i ? l.Bulges[i] : 0, 0, 0);
                if (p.Bounds() is Extents3d b) e.AddExtents(b);
            }
            return e;
        }
    }

    /// <summary>A block shown at a place, turned and scaled, with the attributes it carries.</summary>
    [DxfName("INSERT")]
    public class BlockReference : Entity
    {
        internal ObjectId blockId;
        [Owned] internal List<ObjectId> attributes = new List<ObjectId>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            blockId = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public string Name => (blockId.Object as BlockTableRecord)?.Name ?? "";
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>Block coordinates to the drawing's: less the base point, scaled, turned, moved to Position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (blockId.Object as BlockTableRecord)?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        internal override List<ObjectId> Children => attributes;

        internal override Extents3d? Bounds()
        {
            var e = Extents3d.Empty;
            var m = BlockTransform;
            if (blockId.Object is BlockTableRecord block)
                foreach (ObjectId id in block)
                {
                    if (id.Object is AttributeDefinition || !(id.Object is Entity x) || !(x.Bounds() is Extents3d b)) continue;
                    Point3d lo = b.MinPoint, hi = b.MaxPoint;
                    // Only the corners of each entity's box are carried through the transform, so
                    // a rotated block gets a looser box than AutoCAD's, which uses the geometry
                    // itself.
                    foreach (var corner in new[] { lo, hi, new Point3d(lo.X, hi.Y, lo.Z), new Point3d(hi.X, lo.Y, hi.Z) })
                        e.AddPoint(corner.TransformBy(m));
                }
            foreach (ObjectId id in attributes)
                if (id.Object is AttributeReference a && !a.erased && !a.Invisible && a.Bounds() is Extents3d b) e.AddExtents(b);
            return e.IsEmpty ? (Extents3d?)null : e;
        }
    }

    public sealed class AttributeCollection : RXObject, IEnumerable
    {
        readonly BlockReference owner;

        internal AttributeCollection(BlockReference owner) { this.owner = owner; }


        public ObjectId AppendAttribute(AttributeReference attributeToAppend)
        {
            if (owner.db == null) throw new Exception(ErrorStatus.NoDatabase);
            return owner.Adopt(attributeToAppend);
        }

        public IEnumerator GetEnumerator() => owner.attributes.Where(id => !id.IsErased).ToList().GetEnumerator();
    }
}

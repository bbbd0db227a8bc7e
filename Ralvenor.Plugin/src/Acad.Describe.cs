using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Ralvenor.Core;

namespace Ralvenor.Plugin
{
    static partial class Acad
    {
        /// <summary>
        /// One object as the ai reads it: handle, DXF type, layer, colour and the geometry of its
        /// kind; full adds linetype, lineweight and extents. Null for an erased object or an id
        /// that is no entity (a layer, a block definition).
        /// </summary>
        static Dictionary<string, object> Describe(Transaction tr, ObjectId id, bool full)
        {
            if (id.IsNull || id.IsErased || !(tr.GetObject(id, OpenMode.ForRead) is Entity e)) return null;
            var d = Json.Obj(
                "handle", e.Handle.ToString(),
                "type", e.GetRXClass().DxfName,
                "layer", e.Layer,
                "color", Colour(e.Color));
            switch (e)
            {
                case Line l:
                    d["start"] = P(l.StartPoint); d["end"] = P(l.EndPoint); d["length"] = R(l.Length);
                    break;
                case Arc a:
                    d["center"] = P(a.Center); d["radius"] = R(a.Radius);
                    d["start_angle"] = Deg(a.StartAngle); d["end_angle"] = Deg(a.EndAngle);
                    break;
                case Circle c:
                    d["center"] = P(c.Center); d["radius"] = R(c.Radius);
                    break;
                case Polyline pl:
                    // A page of objects must stay short: past 200 vertices only full lists them all.
                    d["vertices"] = (double)pl.NumberOfVertices;
                    d["points"] = Enumerable.Range(0, pl.NumberOfVertices).Take(full ? int.MaxValue : 200)
                        .Select(i => (object)P(pl.GetPoint2dAt(i))).ToList();
                    d["closed"] = pl.Closed;
                    d["length"] = R(pl.Length);
                    if (pl.Closed) d["area"] = R(pl.Area);
                    break;
                case MText m:
                    d["text"] = m.Text; d["position"] = P(m.Location); d["height"] = R(m.TextHeight);
                    d["rotation"] = Deg(m.Rotation);
                    break;
                case DBText t:
                    d["text"] = t.TextString; d["position"] = P(t.Position); d["height"] = R(t.Height);
                    d["rotation"] = Deg(t.Rotation);
                    break;
                case BlockReference br:
                    d["name"] = br.Name; d["position"] = P(br.Position); d["rotation"] = Deg(br.Rotation);
                    d["scale"] = new List<object> { R(br.ScaleFactors.X), R(br.ScaleFactors.Y) };
                    var attributes = new Dictionary<string, object>();
                    foreach (ObjectId aid in br.AttributeCollection)
                        if (!aid.IsErased && tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar)
                            attributes[ar.Tag] = ar.TextString;
                    if (attributes.Count > 0) d["attributes"] = attributes;
                    break;
                case Hatch h:
                    d["pattern"] = h.PatternName; d["loops"] = (double)h.NumberOfLoops;
                    // A hatch whose boundary AutoCAD cannot evaluate has no area.
                    try { d["area"] = R(h.Area); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    break;
            }
            if (!full) return d;
            d["linetype"] = e.Linetype;
            // Lineweights are in hundredths of a millimetre: LineWeight025 is 0.25 mm.
            d["lineweight"] = e.LineWeight == LineWeight.ByLayer ? "bylayer"
                : e.LineWeight == LineWeight.ByBlock ? "byblock"
                : e.LineWeight == LineWeight.ByLineWeightDefault ? "default" : (object)((int)e.LineWeight / 100.0);
            try
            {
                Extents3d ex = e.GeometricExtents;
                d["extents"] = new List<object> { P(ex.MinPoint), P(ex.MaxPoint) };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { } // no extents (empty text)
            return d;
        }

        /// <summary>An index colour as its number, a true colour as #RRGGBB, or bylayer / byblock.</summary>
        static object Colour(Color c) =>
            c.IsByLayer ? "bylayer" : c.IsByBlock ? "byblock"
            : c.ColorMethod == ColorMethod.ByColor ? $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}" : (object)(double)c.ColorIndex;
    }
}

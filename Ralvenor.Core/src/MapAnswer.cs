/*
 * Builds a MapAnswer from an already-parsed JSON tree, read through the Json helpers, in which
 * numbers arrive as double and arrays as List<object>. Each feature list becomes MapLine, MapPlan
 * or MapCell objects, and geometry with too few valid points is skipped instead of raising. Plans
 * are then ordered by their order field, and the bounding box is widened to enclose every plan
 * outline. The optional plans_list becomes PlanRow entries, which carry plan details and flags but
 * no geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ralvenor.Core
{
    /// <summary>
    /// A map: parcel, building, roads, contours, plans.
    /// </summary>
    public sealed class MapAnswer
    {
        /// <summary>
        /// Taken from MapImport.Bbox, then widened by Parse; indexed as min x, min y, max x, max y.
        /// </summary>
        public double[] Bbox;
        public double[] Point;
        /// <summary>
        /// Kept unless the answer gives a positive text_height.
        /// </summary>
        public double TextHeight = 1.5;
        public List<string> Warnings = new List<string>();
        public List<string> Attribution = new List<string>();
        public List<string> Sources = new List<string>();

        public List<MapLine> Parcels = new List<MapLine>();
        public List<MapLine> Gush = new List<MapLine>();
        public List<MapLine> Buildings = new List<MapLine>();
        public List<MapLine> Roads = new List<MapLine>();
        public List<MapLine> Contours = new List<MapLine>();
        public double? ContourInterval;
        public List<MapPlan> Plans = new List<MapPlan>();
        public string Found;
        public string ParcelGush;
        public string ParcelHelka;
        /// <summary>
        /// Stays null when the answer has no plans_list, unlike the other lists, so a missing list
        /// can be told apart from an empty one.
        /// </summary>
        public List<PlanRow> PlansList;

        /// <summary>
        /// Each plan counts once, whatever its cells and building lines.
        /// </summary>
        public int Count => Parcels.Count + Gush.Count + Buildings.Count + Roads.Count + Contours.Count + Plans.Count;

        public static MapAnswer Parse(object v)
        {
            var a = new MapAnswer { Bbox = MapImport.Bbox(v), Point = Pt(Json.Get(v, "point")) };
            var ti = Json.Num(v, "text_height");
            // A missing value is null and the lifted comparison is false, so zero, negative or
            // absent heights keep the default 1.5.
            if (ti > 0) a.TextHeight = (double)ti;
            a.Warnings = Strs(Json.Arr(v, "warnings"));
            a.Attribution = Strs(Json.Arr(v, "attribution"));
            a.Sources = Strs(Json.Arr(v, "sources"));
            a.Found = Json.Str(v, "found");
            var parcelGush = Json.Get(v, "parcel", "gush");
            var parcelHelka = Json.Get(v, "parcel", "helka");
            // Gush and helka are stored only as a pair; either may be a number or a string, and
            // numbers are printed without decimals.
            if (parcelGush != null && parcelHelka != null) { a.ParcelGush = NumOrStr(parcelGush); a.ParcelHelka = NumOrStr(parcelHelka); }

            var f = Json.Get(v, "features");
            // A missing features object or list gives an empty loop, so partial answers still
            // parse.
            foreach (var x in Json.Arr(f, "parcels") ?? new List<object>())
            {
                // Parcels with fewer than two valid points are skipped.
                var l = LineOf(Json.Arr(x, "pts"), true);
                if (l == null) continue;
                l.Label = Json.Str(x, "label"); l.LabelPt = Pt(Json.Get(x, "label_pt"));
                l.Gush = NumOrStr(Json.Get(x, "gush")); l.Helka = NumOrStr(Json.Get(x, "helka"));
                l.LegalArea = Json.Num(x, "legal_area");
                a.Parcels.Add(l);
            }
            foreach (var x in Json.Arr(f, "gush") ?? new List<object>())
            {
                var l = LineOf(Json.Arr(x, "pts"), true);
                if (l == null) continue;
                l.Label = Json.Str(x, "label"); l.LabelPt = Pt(Json.Get(x, "label_pt"));
                var gush = NumOrStr(Json.Get(x, "gush"));
                var suffix = Json.Num(x, "suffix") ?? 0;
                // Gush 6123 with suffix 2 gives "6123/2"; a zero or missing suffix leaves "6123",
                // and a gush that is neither a number nor a string stays null.
                l.Gush = gush == null ? null : suffix > 0 ? gush + "/" + NumOrStr(suffix) : gush;
                a.Gush.Add(l);
            }
            foreach (var x in Json.Arr(f, "buildings") ?? new List<object>())
            {
                var l = LineOf(Json.Arr(x, "pts"), true);
                if (l != null) a.Buildings.Add(l);
            }
            foreach (var x in Json.Arr(f, "roads") ?? new List<object>())
            {
                // Roads are always open lines.
                var l = LineOf(Json.Arr(x, "pts"), false);
                if (l != null) a.Roads.Add(l);
            }
            foreach (var x in Json.Arr(f, "contours") ?? new List<object>())
            {
                // The closed flag takes effect only for three or more points, through LineOf.
                var l = LineOf(Json.Arr(x, "pts"), Json.Bool(x, "closed"));
                if (l == null) continue;
                l.Elev = Json.Num(x, "elev") ?? 0; l.Index = Json.Bool(x, "index");
                a.Contours.Add(l);
            }
            foreach (var x in Json.Arr(f, "plans") ?? new List<object>())
            {
                var p = new MapPlan
                {
                    Number = Json.Str(x, "pl_number") ?? "",
                    Name = Json.Str(x, "pl_name") ?? "",
                    Status = Json.Str(x, "status") ?? "",
                    Date = Json.Str(x, "date"),
                    Url = Json.Str(x, "url"),
                    Approved = Json.Bool(x, "approved"),
                    Order = (int)(Json.Num(x, "order") ?? 0),
                    LabelPt = Pt(Json.Get(x, "label_pt"))
                };
                // Falls back to the plan number when no layer is given; if sanitising leaves
                // nothing, the layer is PLAN.
                p.Layer = MapImport.SafeLayer(Json.Str(x, "layer") ?? p.Number);
                if (p.Layer.Length == 0) p.Layer = "PLAN";
                p.Gvul = Rings(Json.Arr(x, "gvul"));
                foreach (var c0 in Json.Arr(x, "cells") ?? new List<object>())
                {
                    var c = new MapCell { Rings = Rings(Json.Arr(c0, "rings")) };
                    // A cell with no ring of three or more points is dropped.
                    if (c.Rings.Count == 0) continue;
                    // num may be text or a number; a missing num becomes "".
                    c.Num = Json.Str(c0, "num") ?? NumText(Json.Num(c0, "num"));
                    c.Name = Json.Str(c0, "name") ?? "";
                    c.Code = (int)(Json.Num(c0, "code") ?? 0);
                    c.Area = Json.Num(c0, "area") ?? 0;
                    c.LabelPt = Pt(Json.Get(c0, "label_pt"));
                    var fb = Json.Str(c0, "fill", "b");
                    // Fill is set only when the background parses as a colour and the code allows
                    // filling; otherwise Fill stays null and Over stays empty. Overlay colours
                    // that do not parse are dropped one by one.
                    if (MapImport.Rgb(fb) != null && !Draw.NoFill(c.Code))
                    {
                        c.Fill = fb;
                        c.Over = Strs(Json.Arr(c0, "fill", "o")).Where(o => MapImport.Rgb(o) != null).ToList();
                    }
                    p.Cells.Add(c);
                }
                foreach (var l0 in Json.Arr(x, "kav_binyan") ?? new List<object>())
                {
                    var l = LineOf(Json.Arr(l0, "pts"), false);
                    if (l == null) continue;
                    l.Code = (int)(Json.Num(l0, "code") ?? 0);
                    l.Name = Json.Str(l0, "name");
                    p.KavBinyan.Add(l);
                }
                a.Plans.Add(p);
            }
            // OrderBy is stable, so plans with equal order, including the default 0, keep their
            // order from the answer.
            a.Plans = a.Plans.OrderBy(x => x.Order).ToList();

            // The bbox must cover the plan outlines too.
            var fit = a.Plans.SelectMany(x => x.Gvul).SelectMany(r => r).ToList();
            // Example: a bbox of [0,0,10,10] and outline points spanning x -5..8 and y 2..20 give
            // [-5,0,10,20]. With no bbox the outline box is used as is.
            if (fit.Count > 0)
            {
                var box = new[] { fit.Min(q => q[0]), fit.Min(q => q[1]), fit.Max(q => q[0]), fit.Max(q => q[1]) };
                a.Bbox = a.Bbox == null ? box : new[] { Math.Min(box[0], a.Bbox[0]), Math.Min(box[1], a.Bbox[1]),
                                                        Math.Max(box[2], a.Bbox[2]), Math.Max(box[3], a.Bbox[3]) };
            }
            a.ContourInterval = Json.Num(v, "contour_interval");
            var pl = Json.Arr(v, "plans_list");
            if (pl != null)
            {
                a.PlansList = new List<PlanRow>();
                foreach (var x in pl)
                {
                    var r = new PlanRow
                    {
                        Number = Json.Str(x, "pl_number") ?? "",
                        Name = Json.Str(x, "pl_name") ?? "",
                        Type = Json.Str(x, "type") ?? "",
                        Status = Json.Str(x, "status") ?? "",
                        Date = Json.Str(x, "date"),
                        Coverage = Json.Str(x, "coverage"),
                        AreaM2 = Json.Num(x, "area_m2") ?? 0,
                        Approved = Json.Bool(x, "approved"),
                        ChangesHere = Json.Bool(x, "changes_here"),
                        Citywide = Json.Bool(x, "citywide"),
                        National = Json.Bool(x, "national"),
                        DefaultOn = Json.Bool(x, "default_on"),
                        DefaultFill = Json.Bool(x, "default_fill"),
                        AtPointName = Json.Str(x, "at_point", "name"),
                        AtPointCode = (int?)Json.Num(x, "at_point", "code")
                    };
                    // Rows without a plan number are skipped.
                    if (r.Number.Length > 0) a.PlansList.Add(r);
                }
            }
            return a;
        }

        static string NumText(double? d) => d == null ? "" : d.Value.ToString("0", CultureInfo.InvariantCulture);
        /// <summary>
        /// Anything but a double or a string, including null, gives null. NumText formats with no
        /// decimals, so 6123.0 becomes "6123".
        /// </summary>
        static string NumOrStr(object o) => o is double ? NumText((double)o) : o as string;
        static List<string> Strs(List<object> l) => (l ?? new List<object>()).OfType<string>().ToList();

        static double[] Pt(object v)
        {
            var l = v as List<object>;
            // Needs at least two numeric entries; any further ones are ignored.
            return l != null && l.Count >= 2 && l[0] is double && l[1] is double ? new[] { (double)l[0], (double)l[1] } : null;
        }
        /// <summary>
        /// Invalid points are dropped one by one and the rest are kept.
        /// </summary>
        static List<double[]> Pts(List<object> l) => (l ?? new List<object>()).Select(Pt).Where(p => p != null).ToList();

        static MapLine LineOf(List<object> pts, bool closed)
        {
            var p = Pts(pts);
            // A line needs two valid points, and it is closed only if asked and it has at least
            // three.
            return p.Count < 2 ? null : new MapLine { Pts = p, Closed = closed && p.Count >= 3 };
        }
        /// <summary>
        /// Rings with fewer than three valid points, or that are not lists, are dropped.
        /// </summary>
        static List<List<double[]>> Rings(List<object> l) => (l ?? new List<object>())
            .Select(r => Pts(r as List<object>)).Where(r => r.Count >= 3).ToList();
    }

    /// <summary>
    /// One plan as drawn: outline rings, land-use cells and building lines, with the fields used
    /// for its layer name, sort key and label.
    /// </summary>
    public sealed class MapPlan
    {
        public string Number = "", Layer = "", Name = "", Status = "";
        public string Date, Url;
        public bool Approved;
        public int Order;
        public List<List<double[]>> Gvul = new List<List<double[]>>();
        public List<MapCell> Cells = new List<MapCell>();
        public List<MapLine> KavBinyan = new List<MapLine>();
        public double[] LabelPt;
    }

    /// <summary>
    /// One land-use area of a plan, possibly made of several rings; Parse tests Code with
    /// Draw.NoFill before setting a fill.
    /// </summary>
    public sealed class MapCell
    {
        public string Num = "", Name = "";
        public int Code;
        public double Area;
        public List<List<double[]>> Rings = new List<List<double[]>>();
        public string Fill;               // background colour, for painted cells only
        /// <summary>
        /// Overlay colours, each accepted by MapImport.Rgb; empty when the cell has no fill.
        /// </summary>
        public List<string> Over = new List<string>();
        public double[] LabelPt;
    }

    /// <summary>
    /// One row of the plans list, holding descriptive fields and flags only; Draw.Tags turns its
    /// scope flags and coverage into tags.
    /// </summary>
    public sealed class PlanRow
    {
        public string Number = "", Name = "", Type = "", Status = "";
        public string Date, Coverage;
        public string AtPointName;
        public int? AtPointCode;
        public bool Approved, ChangesHere, Citywide, National, DefaultOn, DefaultFill;
        public double AreaM2;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;

namespace Ralvenor.Core
{
    /// <summary>A kind of map material and the command that opens it.</summary>
    public sealed class ImportKind
    {
        public string Command;
        public string Title;     // the form's heading
        public string Subtitle;  // what it is, under the heading
        public string Header;
        public string DefaultLayer; // null: each plan gets layers of its own
        public string[] Layers;  // the layers this import covers

        public static readonly ImportKind Parcels = new ImportKind
        {
            Command = "RALVENOR_PARCELS", Title = "גושים וחלקות",
            Subtitle = "גבולות ומספרי חלקות מהמרכז למיפוי ישראל.",
            Header = "parcels", DefaultLayer = "IMPORT-PARCELS", Layers = new[] { "parcels" }
        };
        public static readonly ImportKind Plans = new ImportKind
        {
            Command = "RALVENOR_PLANS", Title = "תב\"עות",
            Subtitle = "ייעודי קרקע, קו כחול וקווי בניין. כל תוכנית בשכבות משלה.",
            Header = "plans", DefaultLayer = null, Layers = new[] { "xplan_landuse", "xplan_blueline" }
        };
        public static readonly ImportKind Buildings = new ImportKind
        {
            Command = "RALVENOR_BUILDINGS", Title = "מבנים",
            Subtitle = "קווי מבנים מ-OpenStreetMap.",
            Header = "buildings", DefaultLayer = "IMPORT-OSM-BUILDINGS", Layers = new[] { "osm_buildings" }
        };
        public static readonly ImportKind Roads = new ImportKind
        {
            Command = "RALVENOR_ROADS", Title = "דרכים",
            Subtitle = "קווי דרכים ושבילים מ-OpenStreetMap.",
            Header = "roads", DefaultLayer = "IMPORT-OSM-ROADS", Layers = new[] { "osm_roads" }
        };
        public static readonly ImportKind Contours = new ImportKind
        {
            Command = "RALVENOR_CONTOURS", Title = "קווי גובה",
            Subtitle = "קווי גובה בערך, בדיוק של כ-30 מטר.",
            Header = "contours", DefaultLayer = "IMPORT-CONTOURS", Layers = new[] { "contours" }
        };
        public static readonly ImportKind Ortho = new ImportKind
        {
            Command = "RALVENOR_ORTHO", Title = "תצ\"א",
            Subtitle = "מסמנים מלבן ומקבלים תמונת לוויין במקום הנכון.",
            Header = "aerial", DefaultLayer = "IMPORT-ORTHO", Layers = new[] { "ortho" }
        };

        public static readonly ImportKind[] All =
            { Parcels, Plans, Buildings, Roads, Contours, Ortho };

        /// <summary>
        /// Kinds are compared by reference, so only the static instances match.
        /// </summary>
        public bool IsOrtho => this == Ortho;
        public bool IsPlans => this == Plans;
        /// <summary>
        /// Largest side allowed for the area: 10000 for the aerial image, 2000 for the rest.
        /// </summary>
        public double MaxSide => IsOrtho ? 10000d : 2000d;
    }

    /// <summary>The choices the user made, in one object, so it can be remembered between runs.</summary>
    public sealed class ImportOptions
    {
        public MapImport.Place Place = MapImport.Place.View;
        public bool Pick;
        public string Address = "";
        public string Gush = "";
        public string Helka = "";
        public bool NewLayer = true;
        public string LayerName = "";
        public bool ParcelNumbers = true;
        public bool Gvul = true;
        public bool Plan = true;
        public bool Mavat = true;
        public bool KavBinyan = true;
        public bool Include996;
        public bool Texts = true;
        public bool ApprovedOnly = true;
        public bool SplitLayers = true;
        public int Interval;
        public bool ElevLabels = true;
        public string OrthoSource = "eox-2016";

        public static readonly int[] Intervals = { 0, 2, 5, 10, 20, 50 };

        /// <summary>
        /// Aerial images start with picking on; a kind without a default layer starts with an empty
        /// layer name.
        /// </summary>
        public static ImportOptions Defaults(ImportKind k) =>
            new ImportOptions { Pick = k.IsOrtho, LayerName = k.DefaultLayer ?? "" };

        public Dictionary<string, object> ToJson() => Json.Obj(
            "place", Place.ToString(), "pick", Pick, "address", Address, "gush", Gush, "helka", Helka,
            "newLayer", NewLayer, "layerName", LayerName, "parcelNumbers", ParcelNumbers,
            "gvul", Gvul, "plan", Plan, "mavat", Mavat, "kavBinyan", KavBinyan, "texts", Texts,
            "approvedOnly", ApprovedOnly, "include996", Include996, "split", SplitLayers,
            "interval", (double)Interval, "elevLabels", ElevLabels, "orthoSource", OrthoSource);

        public static ImportOptions FromJson(ImportKind k, object v)
        {
            // A key that is missing or not a bool keeps the given default.
            Func<string, bool, bool> B = (key, d) => Json.Get(v, key) is bool b ? b : d;
            Func<string, string, string> S = (key, d) => Json.Str(v, key) ?? d;
            var o = Defaults(k);
            // Anything that is not an object gives the defaults for this kind.
            if (!(v is Dictionary<string, object>)) return o;
            if (Enum.TryParse(Json.Str(v, "place") ?? "", out MapImport.Place place)) o.Place = place;
            o.Pick = B("pick", o.Pick);
            o.Address = S("address", "");
            o.Gush = S("gush", "");
            o.Helka = S("helka", "");
            o.NewLayer = B("newLayer", true);
            // A stored layer name goes through SafeLayer before it is used again.
            o.LayerName = MapImport.SafeLayer(S("layerName", o.LayerName));
            o.ParcelNumbers = B("parcelNumbers", true);
            o.Gvul = B("gvul", true);
            o.Plan = B("plan", true);
            o.Mavat = B("mavat", true);
            o.KavBinyan = B("kavBinyan", true);
            o.Texts = B("texts", true);
            o.ApprovedOnly = B("approvedOnly", true);
            o.Include996 = B("include996", false);
            o.SplitLayers = B("split", true);
            int interval = (int?)Json.Num(v, "interval") ?? 0;
            // Only the values in Intervals are kept; any other number becomes 0.
            o.Interval = Intervals.Contains(interval) ? interval : 0;
            o.ElevLabels = B("elevLabels", true);
            var src = Json.Str(v, "orthoSource");
            // Only the two known sources are taken; anything else keeps the default.
            if (src == "s2-latest" || src == "eox-2016") o.OrthoSource = src;
            return o;
        }

        public bool AnyPlanPart => Gvul || Plan || Mavat || KavBinyan;
    }

    // ---- what the server answered, as objects ---------------------------------------------

    /// <summary>A line read off the map: a boundary, a building, a road, a contour, a kav binyan.</summary>
    public sealed class MapLine
    {
        public List<double[]> Pts = new List<double[]>();
        public bool Closed;
        public string Label;          // the parcel number
        public double[] LabelPt;      // where the label goes
        public double Elev;
        public bool Index;
        public int Code;              // a kav binyan's kind
        public string Name;
    }

    /// <summary>One land-use piece of a plan.</summary>
    public sealed class MapCell
    {
        public List<List<double[]>> Rings = new List<List<double[]>>();
        public string Num = "";
        public string Name = "";
        public int Code;
        public double Area;
        public string Fill;           // the base colour, or null
        public List<string> Over = new List<string>();
        public double[] LabelPt;
    }

    /// <summary>A plan as it came off the server.</summary>
    public sealed class MapPlan
    {
        public string Number = "";
        public string Layer = "";     // from the server, else the plan number
        public string Name = "";
        public string Status = "";
        public string Date;
        public string Url;            // the plan's page
        public bool Approved;
        public int Order;
        public double[] LabelPt;
        public List<List<double[]>> Gvul = new List<List<double[]>>();
        public List<MapCell> Cells = new List<MapCell>();
        public List<MapLine> KavBinyan = new List<MapLine>();
    }

    /// <summary>The image that comes back with the answer: bytes, the sheet that places them, who gave them.</summary>
    public sealed class MapImage
    {
        public string Name;
        public string Ext;
        public string World;
        public string Source;
        public string Date;
        public byte[] Data;
        public int Width;
        public int Height;
    }

    /// <summary>Everything the map server answers, as plain objects the rest of the program can place into a drawing.</summary>
    public sealed class MapAnswer
    {
        public double[] Bbox;
        public double TextHeight = 1.5;
        public List<string> Warnings = new List<string>();
        public List<string> Attribution = new List<string>();
        public List<MapLine> Parcels = new List<MapLine>();
        public List<MapLine> Buildings = new List<MapLine>();
        public List<MapLine> Roads = new List<MapLine>();
        public List<MapLine> Contours = new List<MapLine>();
        public List<MapPlan> Plans = new List<MapPlan>();
        public MapImage Image;
        public int Count => Parcels.Count + Buildings.Count + Roads.Count + Contours.Count +
                            Plans.Count + (Image != null ? 1 : 0);

        public static MapAnswer Parse(object v)
        {
            var a = new MapAnswer
            {
                Bbox = MapImport.Bbox(v),
                TextHeight = Json.Num(v, "text_height") is double h && h > 0 ? h : 1.5,
                Warnings = Strs(Json.Arr(v, "warnings")),
                Attribution = Strs(Json.Arr(v, "attribution"))
            };
            var f = Json.Get(v, "features");
            foreach (var p in Json.Arr(f, "parcels") ?? new List<object>())
            {
                // Points that cannot be read are dropped; a parcel with fewer than two left is
                // skipped.
                var l = LineOf(Json.Arr(p, "pts"), closed: true);
                if (l == null) continue;
                l.Label = Json.Str(p, "label");
                l.LabelPt = Pt(Json.Get(p, "label_pt"));
                a.Parcels.Add(l);
            }
            foreach (var p in Json.Arr(f, "buildings") ?? new List<object>())
            {
                var l = LineOf(Json.Arr(p, "pts"), closed: true);
                if (l != null) a.Buildings.Add(l);
            }
            foreach (var p in Json.Arr(f, "roads") ?? new List<object>())
            {
                var l = LineOf(Json.Arr(p, "pts"), closed: false);
                if (l != null) a.Roads.Add(l);
            }
            foreach (var p in Json.Arr(f, "contours") ?? new List<object>())
            {
                // Contours say for themselves whether they are closed; parcels and buildings
                // always ask to be.
                var l = LineOf(Json.Arr(p, "pts"), Json.Bool(p, "closed"));
                if (l == null) continue;
                l.Elev = Json.Num(p, "elev") ?? 0;
                l.Index = Json.Bool(p, "index");
                a.Contours.Add(l);
            }
            foreach (var p in Json.Arr(f, "plans") ?? new List<object>())
            {
                var plan = new MapPlan
                {
                    Number = Json.Str(p, "pl_number") ?? "",
                    Name = Json.Str(p, "pl_name") ?? "",
                    Status = Json.Str(p, "status") ?? "",
                    Date = Json.Str(p, "date"),
                    Url = Json.Str(p, "url"),
                    Approved = Json.Bool(p, "approved"),
                    Order = (int?)Json.Num(p, "order") ?? 0,
                    LabelPt = Pt(Json.Get(p, "label_pt"))
                };
                // With no layer from the server the plan number is used, and "PLAN" if that cleans
                // to nothing.
                plan.Layer = MapImport.SafeLayer(Json.Str(p, "layer") ?? plan.Number);
                if (plan.Layer.Length == 0) plan.Layer = "PLAN";
                plan.Gvul = Rings(Json.Arr(p, "gvul"));
                foreach (var c in Json.Arr(p, "cells") ?? new List<object>())
                {
                    var cell = new MapCell
                    {
                        Rings = Rings(Json.Arr(c, "rings")),
                        Num = Json.Str(c, "num") ?? NumText(Json.Num(c, "num")),
                        Name = Json.Str(c, "name") ?? "",
                        Code = (int?)Json.Num(c, "code") ?? 0,
                        Area = Json.Num(c, "area") ?? 0,
                        LabelPt = Pt(Json.Get(c, "label_pt"))
                    };
                    // a cell's colour is optional
                    var fill = Json.Str(c, "fill", "b");
                    // A fill is kept only when Rgb reads it, and the overlay colours are read only
                    // then.
                    if (MapImport.Rgb(fill) != null)
                    {
                        cell.Fill = fill;
                        cell.Over = (Json.Arr(c, "fill", "o") ?? new List<object>())
                            .OfType<string>().Where(x => MapImport.Rgb(x) != null).ToList();
                    }
                    // Cells with no ring of at least three points are dropped.
                    if (cell.Rings.Count > 0) plan.Cells.Add(cell);
                }
                foreach (var k in Json.Arr(p, "kav_binyan") ?? new List<object>())
                {
                    var l = LineOf(Json.Arr(k, "pts"), closed: false);
                    if (l == null) continue;
                    l.Code = (int?)Json.Num(k, "code") ?? 0;
                    l.Name = Json.Str(k, "name");
                    plan.KavBinyan.Add(l);
                }
                a.Plans.Add(plan);
            }
            // Plans are sorted by their order value; a missing one counts as 0.
            a.Plans = a.Plans.OrderBy(x => x.Order).ToList();

            // The image, if any, travels with the rest.
            var img = Json.Get(v, "image");
            var data = Json.Str(img, "data");
            // With no image data there is no image, and Count does not include one.
            if (data != null)
            {
                try
                {
                    a.Image = new MapImage
                    {
                        Name = Json.Str(img, "name") ?? "ortho",
                        Ext = Json.Str(img, "ext") ?? "jpg",
                        World = Json.Str(img, "world") ?? "",
                        Source = Json.Str(img, "source"),
                        Date = Json.Str(img, "date"),
                        Data = Convert.FromBase64String(data),
                        Width = (int?)Json.Num(img, "width") ?? 0,
                        Height = (int?)Json.Num(img, "height") ?? 0
                    };
                }
                catch (FormatException) { a.Warnings.Add("התמונה שהגיעה מהשרת פגומה."); }
            }
            return a;
        }

        static string NumText(double? d) => d?.ToString("0", CultureInfo.InvariantCulture) ?? "";
        static List<string> Strs(List<object> l) => (l ?? new List<object>()).OfType<string>().ToList();

        static double[] Pt(object v)
        {
            // A point needs at least two numbers; extra values are ignored.
            if (v is List<object> p && p.Count >= 2 && p[0] is double x && p[1] is double y)
                return new[] { x, y };
            return null;
        }

        static List<double[]> Pts(List<object> l) =>
            (l ?? new List<object>()).Select(Pt).Where(p => p != null).ToList();

        static MapLine LineOf(List<object> pts, bool closed)
        {
            var p = Pts(pts);
            if (p.Count < 2) return null;
            // Closed only when asked for and there are at least three points, so two points always
            // stay an open line.
            return new MapLine { Pts = p, Closed = closed && p.Count >= 3 };
        }

        static List<List<double[]>> Rings(List<object> l) =>
            (l ?? new List<object>()).Select(r => Pts(r as List<object>)).Where(r => r.Count >= 3).ToList();
    }
}

/*
 * Describes the five map imports and the options for one import run. Each ImportKind is a fixed
 * static instance holding its command name, Hebrew title and subtitle, default layer and service
 * layer groups. Plans are told apart by identity. ImportOptions is saved with ToJson and read back
 * with FromJson. FromJson starts from the kind's defaults, keeps only well-formed values, and
 * moves the place to one the kind can use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvenor.Core
{
    public sealed partial class ImportKind
    {
        public string Command, Title, Subtitle, Header, DefaultLayer;
        /// <summary>The groups that go to the first service, in order.</summary>
        public string[] Layers;
        /// <summary>
        /// This is a reference comparison: only the Plans instance itself counts, never a kind that
        /// merely has the same fields.
        /// </summary>
        public bool IsPlans { get { return this == Plans; } }
        public double MaxSide { get { return MapImport.MaxSide; } }
        public static readonly ImportKind Parcels = new ImportKind
        {
            Command = "RALVENOR_PARCELS", Title = "גושים וחלקות", DefaultLayer = "IMPORT-PARCELS",
            Subtitle = "גבולות גושים, חלקות ומספריהן מהמרכז למיפוי ישראל.", Header = "parcels",
            Layers = new[] { "parcels" }
        };
        /// <summary>
        /// DefaultLayer is null here, so Defaults sets LayerName to "" for plans.
        /// </summary>
        public static readonly ImportKind Plans = new ImportKind
        {
            Command = "RALVENOR_PLANS", Title = "תב\"עות", DefaultLayer = null,
            Subtitle = "כל התוכניות שחלות על נקודה, כל אחת בשלמותה ובבלוק משלה.", Header = "plans",
            Layers = new[] { "xplan_landuse", "xplan_blueline" }
        };
        public static readonly ImportKind Buildings = new ImportKind
        {
            Command = "RALVENOR_BUILDINGS", Title = "מבנים", DefaultLayer = "IMPORT-OSM-BUILDINGS",
            Subtitle = "קווי מבנים מ-OpenStreetMap.", Header = "buildings",
            Layers = new[] { "osm_buildings" }
        };
        public static readonly ImportKind Roads = new ImportKind
        {
            Command = "RALVENOR_ROADS", Title = "דרכים", DefaultLayer = "IMPORT-OSM-ROADS",
            Subtitle = "קווי דרכים ושבילים מ-OpenStreetMap.", Header = "roads",
            Layers = new[] { "osm_roads" }
        };
        public static readonly ImportKind Contours = new ImportKind
        {
            Command = "RALVENOR_CONTOURS", Title = "קווי גובה", DefaultLayer = "IMPORT-CONTOURS",
            Subtitle = "קווי גובה בערך, מנתונים ברשת של כ-30 מטר.", Header = "contours",
            Layers = new[] { "contours" }
        };
        public static readonly ImportKind[] All = { Parcels, Plans, Buildings, Roads, Contours };
    }

    public sealed partial class ImportOptions
    {
        public MapImport.Place Place = MapImport.Place.View;
        public bool Pick, Include996;
        public string Address = "", Gush = "", Helka = "";
        public double[] Point;
        public bool NewLayer = true;
        public string LayerName = "";
        public bool ParcelNumbers = true, GushLines = true;
        public bool Gvul = true, Plan = true, Mavat = true, KavBinyan = true;
        public bool Texts = true, Yeud = true, PlanBlock = true, FinalOnly = true;
        public bool SplitLayers = true;
        /// <summary>Metres between label lines, 0 for none. One of Intervals; any other value is read as 0.</summary>
        public int Interval = 0;
        public bool ElevLabels = true;
        public static readonly int[] Intervals = { 0, 1, 2, 5, 10, 20, 50 };
        public const string OneMetreWarning =
            "קווים כל מטר מחושבים מנתוני גובה שנמדדו מהחלל ברשת של כ-30 מטר, עם סטייה של כמה מטרים. " +
            "בין נקודות המדידה הקווים מוחלקים, ולכן הם מראים את צורת השטח הכללית ולא גובה מדויק. " +
            "לא לתכנון מפלסים, ניקוז או כמויות עפר: לזה צריך מדידה של מודד מוסמך.";

        public static ImportOptions Defaults(ImportKind k)
        {
            // Plans start at Place.Point and every other kind starts at View; all other fields
            // keep their initialisers.
            return new ImportOptions { LayerName = k.DefaultLayer ?? "", Place = k.IsPlans ? MapImport.Place.Point : MapImport.Place.View };
        }
        public Dictionary<string, object> ToJson()
        {
            // Place is written as the enum name so that Enum.TryParse reads it back. The point is
            // written as a list, and Interval as a double because FromJson reads it through
            // Json.Num.
            return Json.Obj(
                "place", Place.ToString(), "pick", Pick,
                "address", Address, "gush", Gush, "helka", Helka,
                "point", Point == null ? (object)null : Point.Cast<object>().ToList(),
                "newLayer", NewLayer, "layerName", LayerName,
                "parcelNumbers", ParcelNumbers, "gushLines", GushLines,
                "gvul", Gvul, "plan", Plan, "mavat", Mavat, "kavBinyan", KavBinyan,
                "texts", Texts, "yeud", Yeud, "planBlock", PlanBlock, "finalOnly", FinalOnly,
                "include996", Include996, "split", SplitLayers, "interval", (double)Interval, "elevLabels", ElevLabels);
        }
        public static ImportOptions FromJson(ImportKind k, object v)
        {
            // Only a real JSON boolean counts; a missing key or a string such as "true" falls back
            // to the default.
            bool B(string key, bool d) { var x = Json.Get(v, key); return x is bool ? (bool)x : d; }
            string S(string key, string d) { return Json.Str(v, key) ?? d; }
            var o = Defaults(k);
            // A value that is not a JSON object gives the kind's defaults.
            if (!(v is Dictionary<string, object>)) return o;
            MapImport.Place p;
            // An unknown or missing place name keeps the default.
            if (Enum.TryParse(Json.Str(v, "place") ?? "", out p)) o.Place = p;
            o.Pick = B("pick", o.Pick);
            o.Address = S("address", "");
            o.Gush = S("gush", "");
            o.Helka = S("helka", "");
            // A bad point is just left out.
            var pt = Json.Arr(v, "point");
            // The point must be exactly two numbers inside Israel; otherwise Point stays null.
            if (pt != null && pt.Count == 2 && pt[0] is double && pt[1] is double
                && MapImport.InIsrael((double)pt[0], (double)pt[1]))
                o.Point = new[] { (double)pt[0], (double)pt[1] };
            // NewLayer and the drawing check boxes default to true when absent, and Include996
            // defaults to false.
            o.NewLayer = B("newLayer", true);
            o.LayerName = MapImport.SafeLayer(S("layerName", o.LayerName));   // a hand-edited value is cleaned, never written as is
            o.ParcelNumbers = B("parcelNumbers", true);
            o.GushLines = B("gushLines", true);
            o.Gvul = B("gvul", true); o.Plan = B("plan", true); o.Mavat = B("mavat", true); o.KavBinyan = B("kavBinyan", true);
            o.Texts = B("texts", true); o.Yeud = B("yeud", true); o.PlanBlock = B("planBlock", true); o.FinalOnly = B("finalOnly", true);
            o.Include996 = B("include996", false);
            o.SplitLayers = B("split", true);
            // A place the kind cannot use is changed to one it can, never refused.
            if (k.IsPlans && o.Place == MapImport.Place.View) o.Place = MapImport.Place.Point;
            if (k.IsPlans) o.Pick = false;
            if (!k.IsPlans && o.Place == MapImport.Place.Point) o.Place = MapImport.Place.View;
            // The number is truncated to an int and then kept only if it is in Intervals. For
            // example, 5.0 stays 5, 7.9 becomes 7 and then 0, and a missing value gives 0.
            int iv = (int)(Json.Num(v, "interval") ?? 0);
            o.Interval = Intervals.Contains(iv) ? iv : 0;
            o.ElevLabels = B("elevLabels", true);
            return o;
        }
        /// <summary>
        /// True when at least one of the four plan parts is chosen.
        /// </summary>
        public bool AnyPlanPart { get { return Gvul || Plan || Mavat || KavBinyan; } }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ralvenor.Core {
    // The import of maps: what the map shows comes into the drawing,
    // georeferenced in Israel TM Grid (ITM, in metres).
    //
    // The tool is pure logic: the choices, the place, the view's window,
    // the reply's reason, the request bodies, colours and layer names,
    // with no network and no AutoCAD.
    public static class MapImport {
        // Largest side of a view's window, in metres.
        public const double MaxSide = 2000.0;
        // Most plans in one import.
        public const int MaxPlans = 40;
        // Longest plan number, in characters.
        public const int MaxPlanNumber = 40;

        /// <summary>
        /// Any value other than Address, Parcel or Point takes Body's view branch, so View is also
        /// the fallback.
        /// </summary>
        public enum Place { Address, Parcel, View, Point }

        // Whether a layer is switched on by default.
        public static bool DefaultOn(string id) {
            return id == "parcels" || id == "xplan_landuse"
                || id == "xplan_blueline" || id == "osm_buildings";
        }

        // Israel TM Grid (ITM): easting 100 000..300 000 m, northing
        // 350 000..820 000 m are the country's coordinates; anything
        // else is not Israel.
        public static bool InIsrael(double x, double y) {
            // The bounds are strict, so an easting of exactly 100 000 or 300 000 counts as
            // outside. Because the range is a rectangle, checking two opposite corners of a box
            // shows the whole box is inside.
            return x > 100000.0 && x < 300000.0 && y > 350000.0 && y < 820000.0;
        }

        /// <summary>
        /// The keys are the layer ids sent to the service, and Body drops any id not listed here.
        /// The values are the Hebrew labels.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Layers = new[] {
            new KeyValuePair<string, string>("parcels", "גושים וחלקות (המרכז למיפוי ישראל)"),
            new KeyValuePair<string, string>("gush", "גבולות גושים (המרכז למיפוי ישראל)"),
            new KeyValuePair<string, string>("xplan_landuse", "ייעודי קרקע מתב\"ע (מינהל התכנון)"),
            new KeyValuePair<string, string>("xplan_blueline", "גבולות תב\"ע (קו כחול)"),
            new KeyValuePair<string, string>("osm_buildings", "מבנים (OpenStreetMap)"),
            new KeyValuePair<string, string>("osm_roads", "דרכים ושבילים (OpenStreetMap)"),
            new KeyValuePair<string, string>("contours", "קווי גובה (SRTM, כ-30 מ')"),
        };

        // The view's window in ITM metres ([x0,y0,x1,y1]) around its
        // centre. Returns null, or why it can't be used (too big, too
        // small, not in Israel).
        public static string ViewBox(double cx, double cy, double width, double height, out double[] bbox) {
            return ViewBox(cx, cy, width, height, MaxSide, out bbox);
        }

        public static string ViewBox(double cx, double cy, double width, double height, double maxSide, out double[] bbox) {
            // The box is filled before any check, so bbox is set even when a reason is returned.
            // Example: centre (200000, 600000), 1000 by 500 gives [199500, 599750, 200500,
            // 600250].
            bbox = new[] { cx - width / 2, cy - height / 2, cx + width / 2, cy + height / 2 };
            // Size is checked before place, so a window that is too big and outside Israel reports
            // its size.
            if (width > maxSide || height > maxSide)
                return "האזור שעל המסך גדול מ-" + F(maxSide / 1000) + " ק\"מ. התקרב קודם.";
            // A side of exactly 5 m passes.
            if (width < 5.0 || height < 5.0) return "האזור שעל המסך קטן מדי.";
            if (!InIsrael(bbox[0], bbox[1]) || !InIsrael(bbox[2], bbox[3]))
                return "המסך לא מראה מקום בישראל ברשת ישראל (ITM, מטרים). השתמש בכתובת או בגוש וחלקה.";
            return null;
        }

        // The import's body: the chosen place (address, parcel, point or
        // view), the chosen layers and the install. Returns null with why
        // in `error`.
        public static Dictionary<string, object> Body(Place place, string address, string gush, string helka,
            double[] viewBox, IEnumerable<string> layers, string installId, out string error, double[] point = null) {
            error = null;
            // Unknown ids are dropped without a word, and order and repeats are kept. It is an
            // error only if none remains. Layers are checked before the place, so this message
            // wins over a place error.
            var chosen = layers.Where(l => Layers.Any(x => x.Key == l)).Cast<object>().ToList();
            if (chosen.Count == 0) { error = "בחר לפחות שכבה אחת."; return null; }
            var body = Json.Obj("layers", chosen, "install_id", installId);
            switch (place) {
                case Place.Address:
                    if (string.IsNullOrWhiteSpace(address)) { error = "הקלד כתובת."; return null; }
                    body["address"] = address.Trim();
                    break;
                case Place.Parcel:
                    uint g, h;
                    // uint.TryParse rejects signs, decimals and empty text, and zero is rejected
                    // separately. Leading zeros parse, so "007" becomes 7.
                    if (!uint.TryParse((gush ?? "").Trim(), out g) || !uint.TryParse((helka ?? "").Trim(), out h) || g == 0 || h == 0) {
                        error = "גוש וחלקה הם מספרים שלמים."; return null;
                    }
                    // Numbers go in as double, the same type Bbox requires of a parsed answer.
                    body["gush"] = (double)g;
                    body["helka"] = (double)h;
                    break;
                case Place.Point:
                    // A point must be exactly [x, y] and is checked against ITM here. A view box
                    // is not checked here.
                    if (point == null || point.Length != 2) { error = "בחרו נקודה על המסך."; return null; }
                    if (!InIsrael(point[0], point[1])) {
                        error = "הנקודה לא במקום בישראל ברשת ישראל (ITM, מטרים). השתמשו בכתובת או בגוש וחלקה.";
                        return null;
                    }
                    body["point"] = point.Cast<object>().ToList();
                    break;
                // The box is sent as given. Its size and place are checked by ViewBox or
                // CornerBox, not here.
                default:
                    if (viewBox == null) { error = "אין אזור על המסך."; return null; }
                    body["bbox"] = viewBox.Cast<object>().ToList();
                    break;
            }
            return body;
        }

        // A reply's reason in Hebrew. For `upstream` the sources that
        // failed are named.
        public static string Reason(string r, IList<string> sources = null) {
            // Repeated sources, and sources without a message, collapse to nothing. If no known
            // source remains, the general message is used.
            if (r == "upstream") {
                var parts = (sources ?? new string[0]).Select(SourceDown)
                    .Where(x => x != null).Distinct().ToList();
                return parts.Count > 0
                    ? string.Join(" ", parts)
                    : "מקור הנתונים לא ענה. נסו שוב בעוד דקה.";
            }
            switch (r) {
                case "disabled": return "הייבוא כבוי כרגע.";
                case "address_not_found": return "הכתובת לא נמצאה.";
                case "parcel_not_found": return "הגוש והחלקה לא נמצאו.";
                case "bbox_too_large": return "האזור גדול מ-2 ק\"מ.";
                case "bbox_too_small": return "האזור קטן מדי.";
                case "outside_israel": return "המקום מחוץ לישראל.";
                case "rate_limited": return "יותר מדי ייבואים בשעה. נסה שוב מאוחר יותר.";
                case "bad_point": return "הנקודה לא תקינה.";
                case "too_big": return "התוכניות שנבחרו גדולות מדי לייבוא אחד. בחרו פחות תוכניות.";
                case "osm_not_ready": return "נתוני המבנים והדרכים עוד לא מוכנים בשרת.";
                case "no_layers": return "בחר לפחות שכבה אחת.";
                case "offline": return "אין חיבור לשרת כרגע.";
                case "bad_bbox": return "המלבן לא תקין.";
                case "bad_gush": return "מספר הגוש או החלקה לא תקין.";
                case "bad_request": return "הבקשה לא תקינה. כדאי לעדכן את התוסף.";
                // An unknown code is returned unchanged, so a new service reason shows raw. A null
                // code gives null.
                default: return r;
            }
        }

        // What to tell the person when one source did not answer.
        static string SourceDown(string s) {
            switch (s) {
                case "osm": return "המבנים והדרכים לא זמינים כרגע בשרת. נסו שוב בעוד כמה דקות.";
                case "xplan": return "מינהל התכנון (Xplan) לא ענה. נסו שוב בעוד דקה: מה שכבר הגיע נשמר.";
                case "parcels": return "המרכז למיפוי ישראל לא ענה. נסו שוב בעוד דקה.";
                case "contours": return "שרת נתוני הגובה לא ענה. נסו שוב בעוד דקה.";
                default: return null;
            }
        }

        // The bbox from the answer, or null unless it is four numbers.
        public static double[] Bbox(object answer) {
            var b = Json.Arr(answer, "bbox");
            // Anything but exactly four doubles gives null, and so does a missing or non-list
            // bbox.
            if (b == null || b.Count != 4 || !b.All(x => x is double)) return null;
            return b.Select(x => (double)x).ToArray();
        }

        // What one import asks the service: "v" 2, the layers of that
        // import over the chosen place (parcels also with the gush lines
        // when asked), and the contour interval when one is set.
        public static Dictionary<string, object> Body2(ImportKind kind, ImportOptions o, double[] box,
            string installId, out string error) {
            if (kind.IsPlans) return PlansSearch(o, installId, out error);
            // "gush" is added only for parcels, and only when GushLines is set.
            var layers = kind == ImportKind.Parcels && o.GushLines
                ? kind.Layers.Concat(new[] { "gush" })
                : kind.Layers;
            var body = Body(o.Place, o.Address, o.Gush, o.Helka, box, layers,
                installId, out error, o.Point);
            if (body == null) return null;
            body["v"] = 2.0;
            // An interval of zero or less leaves contour_interval out of the body.
            if (kind == ImportKind.Contours && o.Interval > 0)
                body["contour_interval"] = (double)o.Interval;
            return body;
        }

        // Plans, first step: ask for the list of plans at a point, an
        // address or a parcel (not a view).
        public static Dictionary<string, object> PlansSearch(ImportOptions o, string installId, out string error) {
            // A view is refused here. Otherwise Body would fail on the null box with a message
            // about the screen.
            if (o.Place == Place.View) {
                error = "בחרו נקודה, כתובת או גוש וחלקה.";
                return null;
            }
            var body = Body(o.Place, o.Address, o.Gush, o.Helka, null,
                ImportKind.Plans.Layers, installId, out error, o.Point);
            if (body == null) return null;
            body["v"] = 2.0;
            body["plans"] = Json.Obj("list", true);
            return body;
        }

        // Plans, second step: the point, the chosen plan numbers and what
        // the person chose of every part.
        public static Dictionary<string, object> PlansImport(ImportOptions o, double[] point,
            IList<string> numbers, IList<string> noFill, string installId, out string error) {
            error = null;
            if (!o.AnyPlanPart) { error = "סמנו לפחות חלק אחד של התוכנית."; return null; }
            // Blank and repeated numbers are dropped but not trimmed, so " 123" and "123" are both
            // kept.
            var chosen = (numbers ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            if (chosen.Count == 0) { error = "סמנו לפחות תוכנית אחת ברשימה."; return null; }
            if (chosen.Count > MaxPlans) {
                error = "אפשר לייבא עד " + MaxPlans + " תוכניות בבת אחת.";
                return null;
            }
            if (chosen.Any(x => x.Length > MaxPlanNumber)) { error = "מספר תוכנית ארוך מדי."; return null; }
            // This step always uses Place.Point with the given point, and o.Place, the address and
            // the parcel are ignored. All list checks come first, so a bad list never builds a
            // body.
            var body = Body(Place.Point, null, null, null, null, ImportKind.Plans.Layers,
                installId, out error, point);
            if (body == null) return null;
            // In the plans object, no_fill keeps only numbers that are among the chosen ones, once
            // each.
            body["v"] = 2.0;
            // Which numbers, which of them without fill, and the chosen parts.
            body["plans"] = Json.Obj(
                "numbers", chosen.Cast<object>().ToList(),
                "no_fill", (noFill ?? new string[0]).Where(chosen.Contains).Distinct().Cast<object>().ToList(),
                "final_only", o.FinalOnly,
                "include_996", o.Include996,
                "kav_binyan", o.KavBinyan);
            return body;
        }

        // The rectangle between two clicked corners in ITM
        // ([x0,y0,x1,y1] in metres), checked like a view.
        public static string CornerBox(double x1, double y1, double x2, double y2, double maxSide, out double[] bbox) {
            // The corners may come in any order. Example: (200000, 600000) and (199000, 601500)
            // give centre (199500, 600750) and 1000 by 1500. The wording swap below matches
            // ViewBox's exact Hebrew text, so changing that text stops the swap.
            var why = ViewBox((x1 + x2) / 2.0, (y1 + y2) / 2.0,
                Math.Abs(x2 - x1), Math.Abs(y2 - y1), maxSide, out bbox);
            // The shared wording is "the view's area"; the person clicked corners.
            return why == null ? null : why.Replace("האזור שעל המסך", "המלבן").Replace(" התקרב קודם.", "");
        }

        // A layer's name: the characters it may not carry (and control
        // characters) become "-".
        public static string SafeLayer(string name) {
            var s = new StringBuilder();
            foreach (var c in name ?? "")
                s.Append("<>/\\\":;?*|,=`".IndexOf(c) >= 0 || c < ' ' ? '-' : c);
            return s.ToString().Trim();
        }

        // A "#rrggbb" colour to its three bytes, or null.
        public static byte[] Rgb(string hex) {
            // Only the seven-character form is accepted, so "#abc" gives null. Example: "#1e90ff"
            // gives {30, 144, 255}.
            if (hex == null || hex.Length != 7 || hex[0] != '#') return null;
            try {
                return new[] {
                    Convert.ToByte(hex.Substring(1, 2), 16),
                    Convert.ToByte(hex.Substring(3, 2), 16),
                    Convert.ToByte(hex.Substring(5, 2), 16)
                };
            } catch (FormatException) { return null; }
        }

        // CultureInfo.InvariantCulture: a point as the decimal separator.
        public static string F(double v) {
            // At most three decimals with no trailing zeros: 2000/1000 gives "2", 1.5 gives "1.5"
            // and 0.12345 gives "0.123". The invariant culture keeps a point under a Hebrew
            // locale.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}

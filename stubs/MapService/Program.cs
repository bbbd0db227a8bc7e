// Stands in for the vendor's map and update service (the https site that Ralvenor.Core.Api names),
// which cannot be reached here. A small HTTP server on 127.0.0.1 that answers what Api sends:
//   POST /api/import   an import's body (MapImport.Body2, PlansSearch, PlansImport), answered from
//                      map.json beside this program for the place and the layers asked;
//   GET  /api/flags    flags.json, and GET /api/updates?since=V the latest of releases.json, both read
//                      on every request from the folder given on the command line (by default this
//                      program's own), so a test can change them.
// Start: mono MapService.exe PORT [FOLDER]; then the "apiUrl" setting http://127.0.0.1:PORT points the
// plug-in at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Ralvenor.Core;

static class Program
{
    /// <summary>Largest side of a box, in metres.</summary>
    const double MaxSide = 2000;
    /// <summary>How far around a point, an address or a parcel features are looked for, in metres.</summary>
    const double Near = 100;

    /// <summary>Each map layer asked: the data file's list, the answer's list and the source it comes from.</summary>
    static readonly string[][] Layers =
    {
        new[] { "parcels", "parcels", "parcels" },
        new[] { "gush", "gush", "parcels" },
        new[] { "osm_buildings", "buildings", "osm" },
        new[] { "osm_roads", "roads", "osm" },
        new[] { "contours", "contours", "contours" },
    };
    static readonly string[] Plans = { "xplan_landuse", "xplan_blueline" };

    static object map;
    static string folder;

    static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: mono MapService.exe PORT [FOLDER]");
            return 2;
        }
        var here = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        folder = args.Length > 1 ? args[1] : here;
        map = Json.Parse(File.ReadAllText(Path.Combine(here, "map.json")));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("map service on http://127.0.0.1:" + port + "/, flags and releases from " + folder);
        // One request at a time is enough for one plug-in or one test.
        while (true) Serve(listener.GetContext());
    }

    static void Serve(HttpListenerContext c)
    {
        object answer;
        var path = c.Request.Url.AbsolutePath;
        try
        {
            if (path == "/api/import" && c.Request.HttpMethod == "POST")
            {
                string text;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                object body;
                answer = Json.TryParse(text, out body) ? Import(body) : Refuse("bad_request");
            }
            else if (path == "/api/flags") answer = Flags();
            else if (path == "/api/updates") answer = Latest(c.Request.QueryString["since"]);
            else answer = Refuse("bad_request");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            answer = Refuse("error");
        }
        // A refusal goes out as 400, so Api reads its reason whatever the status.
        var ok = path != "/api/import" || Json.Bool(answer, "ok");
        Console.WriteLine(c.Request.HttpMethod + " " + path + " " + (ok ? "ok" : Json.Str(answer, "reason")));
        var bytes = Encoding.UTF8.GetBytes(Json.Write(answer));
        c.Response.StatusCode = ok ? 200 : 400;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    static Dictionary<string, object> Refuse(string reason) => Json.Obj("ok", false, "reason", reason);

    /// <summary>A file of the folder, or an empty object when it is missing or unreadable.</summary>
    static object Own(string name)
    {
        object v;
        try { return Json.TryParse(File.ReadAllText(Path.Combine(folder, name)), out v) ? v : Json.Obj(); }
        catch (IOException) { return Json.Obj(); }
    }

    /// <summary>The flags as the file holds them, less its "about" line.</summary>
    static object Flags()
    {
        var flags = Own("flags.json") as Dictionary<string, object> ?? Json.Obj();
        flags.Remove("about");
        return flags;
    }

    /// <summary>The newest release and the notes of every release after `since`, newest first.</summary>
    static object Latest(string since)
    {
        var releases = (Json.Arr(Own("releases.json"), "releases") ?? new List<object>())
            .Where(x => Json.Str(x, "version") != null).ToList();
        if (releases.Count == 0) return Json.Obj();
        releases.Sort((a, b) => Newer(Json.Str(a, "version"), Json.Str(b, "version")) ? -1
            : Newer(Json.Str(b, "version"), Json.Str(a, "version")) ? 1 : 0);
        return Json.Obj("version", Json.Str(releases[0], "version"), "date", Json.Str(releases[0], "date"),
            "notes", releases.Where(x => Newer(Json.Str(x, "version"), since ?? "")).SelectMany(x => Json.Arr(x, "notes") ?? new List<object>()).ToList());
    }

    /// <summary>Whether release a is after release b: their numbers compared in turn.</summary>
    static bool Newer(string a, string b)
    {
        var x = Regex.Matches(a, @"\d+").Cast<Match>().Select(m => double.Parse(m.Value)).ToList();
        var y = Regex.Matches(b, @"\d+").Cast<Match>().Select(m => double.Parse(m.Value)).ToList();
        for (int i = 0; i < Math.Max(x.Count, y.Count); i++)
        {
            double p = i < x.Count ? x[i] : -1, q = i < y.Count ? y[i] : -1;
            if (p != q) return p > q;
        }
        return false;
    }

    /// <summary>The place asked, as found: the box to look in and, but for a box, its point.</summary>
    sealed class Place
    {
        public double[] Box, Point;
        public string Found;
        public object Parcel;
    }

    static object Import(object body)
    {
        if (!(body is Dictionary<string, object>) || Json.Num(body, "v") != 2) return Refuse("bad_request");
        if (Json.Get(Flags(), "import") is bool on && !on) return Refuse("disabled");
        var layers = (Json.Arr(body, "layers") ?? new List<object>()).OfType<string>()
            .Where(l => Plans.Contains(l) || Layers.Any(x => x[0] == l)).Distinct().ToList();
        if (layers.Count == 0) return Refuse("no_layers");
        Place place;
        var why = Locate(body, out place);
        if (why != null) return Refuse(why);

        var answer = Json.Obj("ok", true, "bbox", place.Box, "text_height",
            Math.Round(Math.Min(5, Math.Max(0.5, Math.Max(place.Box[2] - place.Box[0], place.Box[3] - place.Box[1]) / 100)), 1));
        if (place.Point != null) answer["point"] = place.Point;
        if (place.Found != null) answer["found"] = place.Found;
        if (place.Parcel != null) answer["parcel"] = Json.Obj("gush", Json.Num(place.Parcel, "gush"), "helka", Json.Num(place.Parcel, "helka"));
        var warnings = new List<object>();
        var sources = new List<string>();
        var features = Json.Obj();
        answer["warnings"] = warnings;
        answer["sources"] = sources;
        answer["features"] = features;

        if (layers.Any(Plans.Contains))
        {
            var plans = Json.Get(body, "plans");
            if (plans == null) return Refuse("bad_request");
            sources.Add("xplan");
            why = Json.Bool(plans, "list") ? Search(place, answer, warnings) : Chosen(plans, layers, features, warnings);
            if (why != null) return Refuse(why);
        }
        int interval = 5;
        if (layers.Contains("contours"))
        {
            var asked = Json.Num(body, "contour_interval");
            if (asked != null && (asked <= 0 || asked % 1 != 0)) return Refuse("bad_request");
            interval = (int)(asked ?? interval);
            answer["contour_interval"] = (double)interval;
        }
        foreach (var layer in Layers.Where(x => layers.Contains(x[0])))
        {
            var found = new List<object>();
            foreach (var f in Json.Arr(map, layer[1]) ?? new List<object>())
            {
                var pts = Points(Json.Arr(f, "pts"));
                if (!Overlap(Bounds(pts), place.Box)) continue;
                var elev = Json.Num(f, "elev") ?? 0;
                if (layer[0] == "contours" && elev % interval != 0) continue;
                // The feature as the file holds it, and what is worked out for it.
                var x = new Dictionary<string, object>((Dictionary<string, object>)f);
                if (layer[0] == "parcels") { x["label"] = Json.Num(f, "gush") + "/" + Json.Num(f, "helka"); x["label_pt"] = Centre(pts); }
                if (layer[0] == "gush") { x["label"] = "גוש " + Json.Num(f, "gush"); x["label_pt"] = Centre(pts); }
                if (layer[0] == "contours") x["index"] = elev % (interval * 5) == 0;
                found.Add(x);
            }
            features[layer[1]] = found;
            if (found.Count == 0) warnings.Add("לא נמצאו נתונים לשכבה " + layer[0] + " במקום הזה.");
            if (!sources.Contains(layer[2])) sources.Add(layer[2]);
        }
        answer["attribution"] = sources.Select(s => Json.Str(map, "attribution", s)).Where(s => s != null).ToList();
        return answer;
    }

    /// <summary>Reads the place from the body, or says why it cannot be used.</summary>
    static string Locate(object body, out Place p)
    {
        p = new Place();
        if (Json.Get(body, "bbox") != null)
        {
            var b = Numbers(Json.Arr(body, "bbox"));
            if (b == null || b.Length != 4 || b[2] <= b[0] || b[3] <= b[1]) return "bad_bbox";
            if (b[2] - b[0] > MaxSide || b[3] - b[1] > MaxSide) return "bbox_too_large";
            if (b[2] - b[0] < 5 || b[3] - b[1] < 5) return "bbox_too_small";
            if (!InIsrael(b[0], b[1]) || !InIsrael(b[2], b[3])) return "outside_israel";
            p.Box = b;
            return null;
        }
        if (Json.Get(body, "point") != null)
        {
            p.Point = Numbers(Json.Arr(body, "point"));
            if (p.Point == null || p.Point.Length != 2) return "bad_point";
            if (!InIsrael(p.Point[0], p.Point[1])) return "outside_israel";
        }
        else if (Json.Str(body, "address") != null)
        {
            // Every word asked must be in the address, so "הרצל 10 תל אביב" finds "הרצל 10, תל אביב-יפו".
            var words = Regex.Split(Json.Str(body, "address"), @"[\s,]+").Where(w => w.Length > 0).ToList();
            var a = words.Count == 0 ? null : (Json.Arr(map, "addresses") ?? new List<object>())
                .FirstOrDefault(x => words.All(w => (Json.Str(x, "text") ?? "").Contains(w)));
            if (a == null) return "address_not_found";
            p.Point = new[] { Json.Num(a, "x") ?? 0, Json.Num(a, "y") ?? 0 };
            p.Found = Json.Str(a, "text");
        }
        else if (Json.Get(body, "gush") != null || Json.Get(body, "helka") != null)
        {
            double? g = Json.Num(body, "gush"), h = Json.Num(body, "helka");
            if (g == null || h == null || g <= 0 || h <= 0 || g % 1 != 0 || h % 1 != 0) return "bad_gush";
            p.Parcel = (Json.Arr(map, "parcels") ?? new List<object>())
                .FirstOrDefault(x => Json.Num(x, "gush") == g && Json.Num(x, "helka") == h);
            if (p.Parcel == null) return "parcel_not_found";
            var pts = Points(Json.Arr(p.Parcel, "pts"));
            p.Box = Bounds(pts);
            p.Point = Centre(pts);
            return null;
        }
        else return "bad_request";
        p.Box = new[] { p.Point[0] - Near, p.Point[1] - Near, p.Point[0] + Near, p.Point[1] + Near };
        return null;
    }

    /// <summary>
    /// Plans, first step: the plans that apply at the point, or to the parcel, in plans_list.
    /// </summary>
    static string Search(Place place, Dictionary<string, object> answer, List<object> warnings)
    {
        var at = place.Point ?? Centre(new List<double[]> { new[] { place.Box[0], place.Box[1] }, new[] { place.Box[2], place.Box[3] } });
        answer["point"] = at;
        var rows = new List<Dictionary<string, object>>();
        foreach (var plan in Json.Arr(map, "plans") ?? new List<object>())
        {
            var gvul = Points(Json.Arr(plan, "gvul"));
            var coverage = place.Parcel != null ? Coverage(Points(Json.Arr(place.Parcel, "pts")), gvul)
                : Inside(at, gvul) ? "full" : null;
            if (coverage == null) continue;
            var cell = (Json.Arr(plan, "cells") ?? new List<object>()).FirstOrDefault(x => Inside(at, Points(Json.Arr(x, "pts"))));
            bool wide = Json.Bool(plan, "citywide") || Json.Bool(plan, "national");
            rows.Add(Json.Obj("pl_number", Json.Str(plan, "pl_number"), "pl_name", Json.Str(plan, "pl_name"),
                "type", Json.Str(plan, "type"), "status", Json.Str(plan, "status"), "date", Json.Str(plan, "date"),
                "coverage", coverage, "area_m2", Area(gvul), "approved", Json.Bool(plan, "approved"),
                "changes_here", Json.Bool(plan, "changes") && cell != null,
                "citywide", Json.Bool(plan, "citywide"), "national", Json.Bool(plan, "national"),
                // Detailed plans are painted at first, and ticked when approved and more than touching.
                "default_on", Json.Bool(plan, "approved") && !wide && coverage != "edge", "default_fill", !wide,
                "at_point", cell == null ? null : Json.Obj("name", Json.Str(cell, "name"), "code", Json.Num(cell, "code"))));
        }
        // Newest first.
        answer["plans_list"] = rows.OrderByDescending(r => Json.Str(r, "date") ?? "").Cast<object>().ToList();
        if (rows.Count == 0) warnings.Add("לא נמצאו תוכניות במקום הזה.");
        if (rows.Any(r => string.CompareOrdinal(Json.Str(r, "date") ?? "", "2012") < 0))
            warnings.Add("לתוכניות שאושרו או הופקדו לפני 2012 אין תמיד ייעודי קרקע ממוחשבים.");
        return null;
    }

    /// <summary>
    /// Plans, second step: the chosen plans, each with its blue line, cells (painted unless in
    /// no_fill) and building lines, as the parts asked.
    /// </summary>
    static string Chosen(object plans, List<string> layers, Dictionary<string, object> features, List<object> warnings)
    {
        var numbers = (Json.Arr(plans, "numbers") ?? new List<object>()).OfType<string>().ToList();
        if (numbers.Count == 0) return "bad_request";
        if (numbers.Count > 40) return "too_big";
        var noFill = (Json.Arr(plans, "no_fill") ?? new List<object>()).OfType<string>().ToList();
        var found = new List<object>();
        foreach (var number in numbers)
        {
            var plan = (Json.Arr(map, "plans") ?? new List<object>()).FirstOrDefault(x => Json.Str(x, "pl_number") == number);
            if (plan == null) { warnings.Add("התוכנית " + number + " לא נמצאה."); continue; }
            if (Json.Bool(plans, "final_only") && !Json.Bool(plan, "approved"))
            {
                warnings.Add("התוכנית " + number + " עוד לא אושרה, ולכן לא יובאה.");
                continue;
            }
            var gvul = Points(Json.Arr(plan, "gvul"));
            var cells = new List<object>();
            foreach (var cell in layers.Contains("xplan_landuse") ? Json.Arr(plan, "cells") : new List<object>())
            {
                if (Json.Num(cell, "code") == 996 && !Json.Bool(plans, "include_996")) continue;
                var pts = Points(Json.Arr(cell, "pts"));
                cells.Add(Json.Obj("num", Json.Str(cell, "num"), "name", Json.Str(cell, "name"), "code", Json.Num(cell, "code"),
                    "area", Area(pts), "label_pt", Centre(pts), "rings", new List<object> { pts },
                    "fill", noFill.Contains(number) ? null : Json.Get(cell, "fill")));
            }
            found.Add(Json.Obj("pl_number", number, "pl_name", Json.Str(plan, "pl_name"), "status", Json.Str(plan, "status"),
                "date", Json.Str(plan, "date"), "url", Json.Str(plan, "url"), "approved", Json.Bool(plan, "approved"),
                "order", (double)found.Count, "label_pt", Centre(gvul),
                "gvul", layers.Contains("xplan_blueline") ? new List<object> { gvul } : new List<object>(),
                "cells", cells,
                "kav_binyan", Json.Bool(plans, "kav_binyan") ? Json.Arr(plan, "kav_binyan") : new List<object>()));
        }
        features["plans"] = found;
        return null;
    }

    /// <summary>How much of the parcel the plan's blue line covers: full, part, edge (touches only) or null.</summary>
    static string Coverage(List<double[]> parcel, List<double[]> gvul)
    {
        var b = Bounds(parcel);
        int inParcel = 0, inPlan = 0;
        // Ten by ten points across the parcel tell how much of it lies inside.
        for (int i = 0; i < 10; i++)
            for (int j = 0; j < 10; j++)
            {
                var q = new[] { b[0] + (b[2] - b[0]) * (i + 0.5) / 10, b[1] + (b[3] - b[1]) * (j + 0.5) / 10 };
                if (!Inside(q, parcel)) continue;
                inParcel++;
                if (Inside(q, gvul)) inPlan++;
            }
        if (inPlan > 0) return inPlan == inParcel ? "full" : "part";
        return Overlap(b, Bounds(gvul)) ? "edge" : null;
    }

    static bool InIsrael(double x, double y) => x > 100000 && x < 300000 && y > 350000 && y < 820000;

    static double[] Numbers(List<object> l) => l != null && l.All(x => x is double) ? l.Cast<double>().ToArray() : null;

    static List<double[]> Points(List<object> l) => (l ?? new List<object>()).Select(x => Numbers(Json.Arr(x))).Where(x => x != null && x.Length >= 2).ToList();

    static double[] Bounds(List<double[]> pts) =>
        new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Max(q => q[0]), pts.Max(q => q[1]) };

    /// <summary>Whether two boxes share any point, their edges included.</summary>
    static bool Overlap(double[] a, double[] b) => a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3];

    static double[] Centre(List<double[]> pts)
    {
        var b = Bounds(pts);
        return new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 };
    }

    /// <summary>The area of a ring, in square metres.</summary>
    static double Area(List<double[]> r) =>
        Math.Abs(Enumerable.Range(0, r.Count).Sum(i => r[i][0] * r[(i + 1) % r.Count][1] - r[(i + 1) % r.Count][0] * r[i][1])) / 2;

    /// <summary>Whether a point is inside a ring, by counting the edges a ray from it crosses.</summary>
    static bool Inside(double[] q, List<double[]> r)
    {
        bool inside = false;
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
            if ((r[i][1] > q[1]) != (r[j][1] > q[1])
                && q[0] < (r[j][0] - r[i][0]) * (q[1] - r[i][1]) / (r[j][1] - r[i][1]) + r[i][0])
                inside = !inside;
        return inside;
    }
}

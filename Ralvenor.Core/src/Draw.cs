/*
 * Turns parsed plan data into drawing names, texts and layer order: plan layer, block and
 * description strings, MText labels, area and date texts, and tag lists. PlanDescription writes a
 * sort key into each plan layer's description, PlanKey reads it back, and Restack and SortPlans
 * order layers by it. CleanRing drops repeated and closing points and rejects rings with too few
 * corners. DrawResult gathers counts and failures into messages for the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ralvenor.Core
{
    /// <summary>What got drawn and what failed.</summary>
    public sealed class DrawResult
    {
        public int Count;
        public int Failed;
        public int StripesSkipped;
        public int Blocks;
        public List<string> Plans = new List<string>();
        public List<HatchFailure> Failures = new List<HatchFailure>();

        /// <summary>
        /// Builds one message for each non-empty item (imported plans, failed fills, skipped
        /// stripes); an empty list means there is nothing to report.
        /// </summary>
        public List<string> Lines()
        {
            var m = new List<string>();
            if (Plans.Count > 0) m.Add("יובאו " + Plans.Count + " תוכניות: " + string.Join(", ", Plans));
            if (Failed > 0) m.Add(Failed + " צביעות נכשלו (צורה שהשרטוט לא קיבל). הפירוט ב-ralvenor.log.");
            if (StripesSkipped > 0) m.Add("פסים לא נוספו ל-" + StripesSkipped + " תאים (הצבע עצמו נכנס).");
            return m;
        }
    }

    public sealed class HatchFailure
    {
        public string Plan, Cell, Pattern, Error;
        public int[] Vertices;
        /// <summary>
        /// A null Vertices prints as empty brackets, so a failure without geometry still formats.
        /// </summary>
        public override string ToString() =>
            "plan " + Plan + " cell " + Cell + " " + Pattern +
            " rings/vertices [" + string.Join(",", Vertices ?? new int[0]) + "]: " + Error;
    }

    public static class Draw
    {
        /// <summary>
        /// A part's index here becomes the last field of the sort key in PlanDescription; a part
        /// not listed gives -1.
        /// </summary>
        public static readonly string[] Parts =
        {
            "MAVAT", "PLAN", "KAV-BINYAN", "GVUL",
        };

        public const string PlanTag = "ParametriCAD plan";
        /// <summary>
        /// Restack gives our own unkeyed layers this description; its key "!" sorts before any key
        /// starting with "0" or "1" under ordinal comparison, so those layers come first.
        /// </summary>
        public const string Unkeyed = "ParametriCAD plan | ? | !";

        /// <summary>
        /// Parse tests each cell's code here and leaves matching cells without a fill colour.
        /// </summary>
        public static bool NoFill(int code) => code == 995 || code == 999;
        public static bool NoLabel(int code) => code == 995 || code == 996 || code == 999;

        /// <summary>
        /// Without split every part shares the plan's layer; with split, plan "X" and part "GVUL"
        /// give "X GVUL".
        /// </summary>
        public static string PlanLayer(string plan, string part, bool split) =>
            !split ? plan : plan + " " + part;

        public static string PlanBlock(string layer) => "RALVENOR-PLAN-" + layer;

        /// The layer's description: the tag, the date and a sort key
        /// (approval, date, layer, part).
        public static string PlanDescription(MapPlan p, string part, bool split)
        {
            // Approved plans get "0" and others "1", and a missing date becomes 9999-12-31, so
            // undated plans sort after dated ones of the same approval. For example, an approved
            // plan dated 2020-05-01 on layer X, split part GVUL, gives "02020-05-01#X#3".
            // SortPlans compares only the first two '#' fields, and LINQ ordering is stable, so
            // parts of one layer keep their incoming order.
            var key = (p.Approved ? "0" : "1") + (p.Date ?? "9999-12-31") + "#" + p.Layer + "#" +
                (split ? Array.IndexOf(Parts, part) : 0);
            return PlanTag + " | " + (p.Date ?? "ללא תאריך") + " | " + key;
        }

        public static string PlanKey(string description)
        {
            // Returns the third " | " field, the key PlanDescription wrote; untagged or short
            // descriptions give null.
            if (description == null || !description.StartsWith(PlanTag)) return null;
            var parts = description.Split(new[] { " | " }, StringSplitOptions.None);
            return parts.Length < 3 ? null : parts[2];
        }

        /// Keeps plan layers and our own layers; our unkeyed layers come
        /// first in draw order, then the plan layers by their keys.
        public static List<T> Restack<T>(IEnumerable<(T item, string description, bool ours)> inDrawOrder) =>
            SortPlans(inDrawOrder.Where(x => PlanKey(x.description) != null || x.ours),
                    x => PlanKey(x.description) != null ? x.description : Unkeyed)
                .Select(x => x.item).ToList();

        /// Orders items by their key: approval and date first, then layer.
        /// Items without a key are dropped.
        public static IEnumerable<T> SortPlans<T>(IEnumerable<T> items, Func<T, string> key) =>
            items.Select(i => new { i, k = PlanKey(key(i)) })
                .Where(x => x.k != null)
                .OrderBy(x => x.k.Split('#')[0], StringComparer.Ordinal)
                .ThenBy(x => x.k.Split('#').ElementAtOrDefault(1) ?? "", StringComparer.Ordinal)
                .Select(x => x.i);

        /// Drops repeated points (and closing ones); null when fewer than
        /// three corners remain.
        public static List<double[]> CleanRing(List<double[]> r, double eps = 1e-6)
        {
            var c = new List<double[]>();
            // A null ring is treated as empty, so it yields null.
            foreach (var p in r ?? new List<double[]>())
                if (c.Count == 0 || Math.Abs(c[c.Count - 1][0] - p[0]) > eps || Math.Abs(c[c.Count - 1][1] - p[1]) > eps) c.Add(p);
            // Trailing points equal to the first within eps are closing points and are removed, so
            // the ring is stored open. A five-point square ending on its start keeps four points.
            while (c.Count > 1 && Math.Abs(c[0][0] - c[c.Count - 1][0]) <= eps
                                && Math.Abs(c[0][1] - c[c.Count - 1][1]) <= eps)
                c.RemoveAt(c.Count - 1);
            return c.Count >= 3 ? c : null;
        }

        /// Joins the non-blank lines with the MText paragraph break,
        /// escaping backslashes and braces.
        public static string MText(params string[] lines) => string.Join("\\P",
            lines.Where(l => !string.IsNullOrWhiteSpace(l))
                 .Select(l => l.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")));

        public static string Date(string iso)
        {
            // Null gives an empty string, so labels simply omit the date.
            if (iso == null) return "";
            DateTime d;
            // Only exact yyyy-MM-dd text converts, as "2021-03-07" to "07.03.2021"; any other text
            // is returned unchanged.
            return DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : iso;
        }

        /// <summary>
        /// The name is cut at 40 characters without an ellipsis, and a status with no date is
        /// trimmed. MText then drops blank lines, so a plan without a number gets two lines.
        /// </summary>
        public static string PlanLabel(MapPlan p) => MText(
            p.Number,
            p.Name.Length > 40 ? p.Name.Substring(0, 40) : p.Name,
            (p.Status + " " + Date(p.Date)).Trim());

        public static string Size(double m2)
        {
            // Above ten million m² the size is given in km² with one decimal, as 12,345,678 to
            // "12.3".
            if (m2 > 10000000) return (m2 / 1000000).ToString("0.#", CultureInfo.InvariantCulture) + " קמ\"ר";
            // Otherwise the size is in dunams (1000 m²) and at least 1: 400 m² rounds to 0 and
            // shows 1, and 2500 m² gives 2 because Math.Round rounds halves to even.
            return Math.Max(1, Math.Round(m2 / 1000)).ToString("0", CultureInfo.InvariantCulture) + " דונם";
        }

        /// Cuts a text to n characters, marking the cut with an ellipsis.
        public static string Clip(string s, int n = 40) => s == null ? "" : s.Length <= n ? s : s.Substring(0, n) + "…";

        public static List<string> Tags(PlanRow r)
        {
            var t = new List<string>();
            if (r.Citywide) t.Add("כלל-עירונית");
            if (r.National) t.Add("ארצית");
            // Coverage values other than "edge" and "part" add no tag.
            if (r.Coverage == "edge") t.Add("נוגעת בגבול בלבד");
            else if (r.Coverage == "part") t.Add("חלה על חלק מהחלקה");
            return t;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralvenor.Core
{
    /// <summary>
    /// Whether a newer release than the running one (Version.Text) is out, and what it brings.
    /// Check asks the service once, on a worker thread; the rest only read what it brought back,
    /// so the palette and the command line never wait for the network.
    /// </summary>
    public static class Updates
    {
        /// <summary>Where the plug-in is downloaded.</summary>
        public const string Download = Api.Site + "/cad/autocad-plugins.html";

        /// <summary>The latest release the service named, null until it answered.</summary>
        static volatile string latest;
        /// <summary>The notes of every release after the running one, newest first.</summary>
        static volatile List<string> notes = new List<string>();

        /// <summary>The newer release, or null when there is none or the service did not answer.</summary>
        public static string Check()
        {
            var answer = Api.Call("/api/updates?since=" + Uri.EscapeDataString(Version.Text), null, 30);
            var version = Json.Str(answer, "version");
            if (version == null) return null;
            notes = (Json.Arr(answer, "notes") ?? new List<object>()).OfType<string>().ToList();
            latest = version;
            return Newer(version, Version.Text) ? version : null;
        }

        /// <summary>The command-line line that announces a release.</summary>
        public static string Line(string version, bool hasNews)
        {
            return "Ralvenor: יש גרסה חדשה, " + version + " (מותקנת " + Version.Text + "). להורדה: " + Download
                + (hasNews ? " מה חדש: בחלון העוזר (RALVENOR_AI)." : "");
        }

        /// <summary>The first max notes of what is new; more is how many were left out.</summary>
        public static List<string> WhatsNew(int max, out int more)
        {
            var all = latest != null && Newer(latest, Version.Text) ? notes : new List<string>();
            more = Math.Max(0, all.Count - max);
            return all.Take(max).ToList();
        }

        /// <summary>The newer release for the palette, or null when there is none or it was dismissed.</summary>
        public static string Notice()
        {
            var version = latest;
            var dismissed = Settings.Get("updateDismissed");
            // Dismissing hides that release only: a still newer one shows again.
            return version != null && Newer(version, Version.Text) && (dismissed == null || Newer(version, dismissed))
                ? version : null;
        }

        public static void Dismiss(string version)
        {
            if (version != null) Settings.Set("updateDismissed", version);
        }

        /// <summary>Only https pages of the vendor's own site are opened from the notice.</summary>
        public static bool AllowedUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps
                && u.Host == new Uri(Api.Site).Host;
        }

        /// <summary>
        /// Compares the numbers in the two names in turn, so "0.7.0-ralvenor.13" is newer than
        /// "0.7.0-ralvenor.12" and "0.8.0" is newer than both. With every number equal, the name
        /// with more numbers is the newer.
        /// </summary>
        internal static bool Newer(string a, string b)
        {
            var x = Numbers(a);
            var y = Numbers(b);
            for (int i = 0; i < Math.Max(x.Count, y.Count); i++)
            {
                double p = i < x.Count ? x[i] : -1, q = i < y.Count ? y[i] : -1;
                if (p != q) return p > q;
            }
            return false;
        }

        static List<double> Numbers(string s)
        {
            return Regex.Matches(s ?? "", @"\d+").Cast<Match>().Select(m => double.Parse(m.Value)).ToList();
        }
    }
}

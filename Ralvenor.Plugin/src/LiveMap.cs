using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Db = Autodesk.AutoCAD.DatabaseServices;
using Controls = System.Windows.Controls;

// The live map: a palette beside the drawing with a real map (GovMap or Google) that
// follows the drawing's view, with a button to fetch a drawn point and centre on it.
// WebView2 needs a Microsoft runtime; where it is missing or fails, the page opens in
// the default browser instead.
namespace Ralvenor.Plugin
{
    internal static class LiveMap
    {
        static PaletteSet? set;
        static MapPane? pane;

        public static void Show()
        {
            if (set == null)
            {
                pane = new MapPane(MapDraw.Dark());
                set = new PaletteSet("ParametriCAD — מפה חיה", new Guid("d3a9c1f4-6b2e-4f7a-9c35-1e8b0a7d42c6"))
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new System.Drawing.Size(360, 420),
                };
                set.AddVisual("מפה חיה", pane);
                set.Visible = true;
                // Docking can throw; the palette then stays floating and visible.
                try { set.Dock = DockSides.Right; }
                catch (Exception e) { Core.Log.Write("livemap: dock " + e.Message); }
            }
            set.Visible = true;
            // ViewCenter may be null, and then the pane keeps its point or falls back to the saved
            // one.
            pane.Center(ViewCenter());
        }

        // Re-reads the theme into an already-open palette, so switching between AutoCAD's
        // dark and light palettes takes effect without reopening it.
        public static void Retheme()
        {
            pane?.Retheme(MapDraw.Dark());
        }

        // The centre of what the drawing shows, as Israel Grid metres, or null when the
        // view is not a flat map view of Israel.
        public static double[]? ViewCenter()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                var v = doc == null ? null : MapDraw.View(doc.Editor);
                return v != null && Core.MapImport.InIsrael(v[0], v[1]) ? new[] { v[0], v[1] } : null;
            }
            catch (Exception e) { Core.Log.Write("livemap: view " + e.Message); return null; }
        }

        // Lets the user pick a point on the drawing and centres the pane on it.
        public static void Pick()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || pane == null) return;
            var pick = MapDraw.PickPoint(doc.Editor, null, "בחרו נקודה להצגה במפה החיה: ");
            if (pick == null) return;
            if (!Core.MapImport.InIsrael(pick[0], pick[1]))
            {
                pane.Line("הנקודה לא במקום בישראל ברשת ישראל (ITM, מטרים).", error:true);
                return;
            }
            pane.Center(pick);
        }
    }

    sealed class MapPane : Controls.UserControl
    {
        readonly Controls.RadioButton gov, google;
        readonly Controls.TextBlock line;
        readonly Controls.Grid host;                 // the web view lives here
        WebView2? web;
        bool noRuntime;
        double[]? point;                       // Israel Grid metres
        Task? init;

        public MapPane(bool dark)
        {
            gov = new Controls.RadioButton { Content = "GovMap", GroupName = "site" };
            google = new Controls.RadioButton { Content = "Google", GroupName = "site" };
            line = new Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            host = new Controls.Grid();
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Retheme(dark);
            (Core.Settings.Get("liveMapSite") == "google" ? google : gov).IsChecked = true;

            foreach (var r in new[] { gov, google })
            {
                Theme.Styled(r, "Seg");
                // Keep the choice: an integrator picks their site and forgets about it.
                r.Checked += (s, e) =>
                {
                    Core.Settings.Set("liveMapSite", google.IsChecked == true ? "google" : "govmap");
                    Go();
                };
            }

            var centerBtn = new Controls.Button { Content = "סנכרון למרכז המסך", Margin = new Thickness(0, 0, 6, 6) };
            var pickBtn = new Controls.Button { Content = "בחירת נקודה בשרטוט", Margin = new Thickness(0, 0, 6, 6) };
            var browser = new Controls.Button { Content = "פתיחה בדפדפן", Margin = new Thickness(0, 0, 6, 6) };
            foreach (var b in new[] { centerBtn, pickBtn, browser })
            {
                b.MinWidth = 0;
            }

            centerBtn.Click += (s, e) =>
            {
                var c = LiveMap.ViewCenter();
                if (c == null) Line("המסך לא מראה מקום בישראל ברשת ישראל (ITM, מטרים).", error:true);
                else Center(c);
            };
            // The pick runs later, as a command, so the click is over before the drawing
            // takes input.
            pickBtn.Click += (s, e) => Ui.AcadDoc()?.SendStringToExecute("_RALVENOR_LIVEMAP_PICK ", true, false, false);
            browser.Click += (s, e) => { if (Url() is string u) Open(u); };

            var controls = new Controls.StackPanel { Margin = new Thickness(10, 10, 10, 8) };
            // Wrapped, so a narrow palette does not clip the radio pair.
            var sites = new Controls.WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            sites.Children.Add(gov);
            sites.Children.Add(google);
            controls.Children.Add(sites);
            var buttons = new Controls.WrapPanel();
            foreach (var b in new[] { centerBtn, pickBtn, browser }) buttons.Children.Add(b);
            controls.Children.Add(buttons);
            controls.Children.Add(line);
            var dock = new Controls.DockPanel();
            DockPanel.SetDock(controls, Dock.Top);
            dock.Children.Add(controls);
            dock.Children.Add(host);
            Content = dock;
            Line(null, false);
        }

        // A theme change clears the merged dictionary and loads the new one.
        public void Retheme(bool dark)
        {
            // Clearing first keeps the dictionaries from piling up on repeated theme changes.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(Theme.Load(dark));
            // Resource references, not fixed values, so the colours follow the newly merged
            // dictionary.
            SetResourceReference(BackgroundProperty, "Bg");
            SetResourceReference(ForegroundProperty, "Text");
        }

        public void Line(string? text, bool error)
        {
            // With no text given, the default note names whichever site is selected.
            line.Text = text ?? "זה האתר של " + (google.IsChecked == true ? "Google" : "GovMap") + ", להתמצאות בלבד. שום דבר לא נשמר בשרטוט.";
            line.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
        }

        public void Center(double[]? p)
        {
            if (p != null)
            {
                point = p;
                // Stored as whole metres in invariant culture, so a comma decimal separator cannot
                // break the split on ','. For example, 178500.4 and 665000.6 are saved as
                // "178500,665001".
                Core.Settings.Set("liveMapPoint", p[0].ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "," + p[1].ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            }
            // A null p keeps the current point; only when there is none yet does the saved one
            // load.
            if (point == null) point = Saved();
            Go();
        }

        // Where the user was last time, so the palette shows something when opened on a
        // drawing whose view is not a place in Israel.
        static double[]? Saved()
        {
            var s = Core.Settings.Get("liveMapPoint")?.Split(',');
            // Anything other than exactly two numbers inside Israel counts as no saved point.
            return s != null && s.Length == 2
                && double.TryParse(s[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(s[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
                && Core.MapImport.InIsrael(x, y) ? new[] { x, y } : null;
        }

        string? Url() => point == null
            ? null
            : google.IsChecked == true
                ? Core.Geo.GoogleUrl(point[0], point[1])
                : Core.Geo.GovMapUrl(point[0], point[1]);

        // Show the map. No runtime means one message, then the browser.
        async void Go()
        {
            var url = Url();
            if (url == null)
            {
                host.Children.Clear();
                host.Children.Add(new Controls.TextBlock { Text = "בחרו נקודה בשרטוט", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 15 });
                Line(null, error:false);
                return;
            }
            if (noRuntime) { Open(url); return; }
            // Calls that arrive while setup is still running await the same task, so the WebView2
            // is created only once.
            try { await (init ??= Init()); }
            catch (Exception e)
            {
                // No runtime, no DLL, or no WebView2 in the palette: the map still opens,
                // in the browser.
                Core.Log.Write("livemap: no WebView2 (" + e.GetType().Name + " " + e.Message + "), opening the browser");
                // After a failure, every later Go skips straight to the browser because noRuntime
                // stays set.
                init = null;
                noRuntime = true;
                web = null;
                host.Children.Clear();
                // The point or the site may have changed during the await, so the current address
                // wins over the one read on entry.
                Open(Url() ?? url);
                return;
            }
            try
            {
                // The placeholder text for "no point yet" may have replaced the web view, so it is
                // put back before navigating.
                if (!host.Children.Contains(web)) { host.Children.Clear(); host.Children.Add(web); }
                web!.CoreWebView2.Navigate(Url() ?? url);
                Line(null, error:false);
                Core.Log.Write("livemap: " + (google.IsChecked == true ? "google" : "govmap"));
            }
            catch (Exception e)
            {
                Core.Log.Write("livemap: navigate " + e.Message);
                Open(url);
            }
        }

        async Task Init()
        {
            // WebView2Loader.dll is looked for in the plugin assembly's own folder.
            var folder = Path.GetDirectoryName(typeof(MapPane).Assembly.Location)!;
            // WebView2Loader.dll is native and sits beside the plugin; tell the environment
            // where to find it.
            try { CoreWebView2Environment.SetLoaderDllFolderPath(folder); }
            catch (Exception e) { Core.Log.Write("livemap: loader path " + e.Message); }
            // The probe throws when Edge (WebView2) is not installed.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            // The browser's data goes under the user's local application data, not beside
            // the plugin DLL.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ParametriCAD-AutoCAD", "webview");
            // Creating a folder that already exists does nothing.
            Directory.CreateDirectory(data);
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            // The pane is right-to-left; the web view must not inherit that, or the page would be
            // mirrored.
            var w = new WebView2 { FlowDirection = FlowDirection.LeftToRight };
            host.Children.Clear();
            host.Children.Add(w);
            await w.EnsureCoreWebView2Async(env);
            // Pop-ups never open inside the palette; they go through Open, which lets only http
            // and https through.
            w.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; Open(e.Uri); };
            web = w;
        }

        // Links in the pages are the pages' own business; only a browser opens them, ever.
        void Open(string url)
        {
            // Only absolute http or https addresses reach the shell; anything else is logged and
            // dropped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            { Core.Log.Write("livemap: blocked a link that is not a web page"); return; }
            if (noRuntime)
                Line("רכיב התצוגה של Edge (WebView2) חסר במחשב, ולכן המפה נפתחה בדפדפן.", error:true);
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e)
            {
                Core.Log.Write("livemap: browser " + e.Message);
                // The address is shown so the user can still copy it by hand.
                Line("לא הצלחתי לפתוח את הדפדפן. הכתובת: " + url, error:true);
            }
        }
    }

    static class MapDraw
    {
        // Dark palettes are the default; light when AutoCAD's own palettes are light,
        // so the map does not glow inside a light UI.
        public static bool Dark()
        {
            // COLORTHEME 0 counts as dark; if the variable cannot be read, dark is assumed.
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("COLORTHEME")) == 0; }
            catch { return true; }
        }

        // The drawing view's centre, width and height, or null when the view is not a
        // flat top view with north up.
        public static double[]? View(Editor ed)
        {
            var v = ed.GetCurrentView();
            // Adding Target to CenterPoint gives drawing X/Y only when looking straight down with
            // no twist, so any other view yields null.
            return v.ViewDirection.IsParallelTo(Vector3d.ZAxis) && Math.Abs(v.ViewTwist) <= 1e-9
                ? new[] { v.CenterPoint.X + v.Target.X, v.CenterPoint.Y + v.Target.Y, v.Width, v.Height }
                : null;
        }

        // A point picked from the drawing, as Israel Grid metres.
        public static double[]? PickPoint(Editor ed, System.Windows.Window? w, string prompt)
        {
            Func<double[]?> pick = () =>
            {
                var r = ed.GetPoint("\n" + prompt);
                if (r.Status != PromptStatus.OK) return null;
                // GetPoint answers in the current UCS; the map needs world coordinates.
                var p = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                return new[] { p.X, p.Y };
            };
            // With a modal window open, it has to be stepped aside for the pick and restored
            // afterwards.
            if (w == null) return pick();
            using (ed.StartUserInteraction(w)) return pick();
        }

        public static void Run(Ralvenor.Core.ImportKind kind)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var settingKey = "import:" + kind.Command;
            Ralvenor.Core.Json.TryParse(Core.Settings.Get(settingKey) ?? "", out var stored);
            var options = Ralvenor.Core.ImportOptions.FromJson(kind, stored);
            var install = Core.Settings.InstallId();
            var view = View(ed);
            // A plans import starts at the view centre, but only when that centre is in Israel.
            if (kind.IsPlans && view != null && Core.MapImport.InIsrael(view[0], view[1]))
                options.Point = new[] { view[0], view[1] };
            List<string> layers;
            // Read-only, just to list the layer names for the dialog.
            using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
                layers = ((Db.LayerTable)t.GetObject(doc.Database.LayerTableId, Db.OpenMode.ForRead))
                    .Cast<Db.ObjectId>().Select(id => ((Db.LayerTableRecord)t.GetObject(id, Db.OpenMode.ForRead)).Name).ToList();

            Func<System.Windows.Window, double[]?> markArea = win =>
            {
                using (ed.StartUserInteraction(win))
                {
                    var p1 = ed.GetPoint("\nפינה ראשונה של המלבן: ");
                    if (p1.Status != PromptStatus.OK) return null;
                    var p2 = ed.GetCorner("\nהפינה הנגדית: ", p1.Value);
                    if (p2.Status != PromptStatus.OK) return null;
                    var m = ed.CurrentUserCoordinateSystem;
                    // Both corners go from UCS to world coordinates, like a picked point.
                    var a = p1.Value.TransformBy(m); var b = p2.Value.TransformBy(m);
                    return new[] { a.X, a.Y, b.X, b.Y };
                }
            };
            Func<System.Windows.Window, double[]?> pickPoint =
                win => PickPoint(ed, win, "בחרו נקודה: כל התוכניות שחלות עליה יימצאו: ");

            Func<Dictionary<string, object?>, object?> fetch = body => Ralvenor.Core.Api.Import(kind, body, install);
            var dialog = new ImportWindow(kind, options, Dark(), layers, view, markArea, pickPoint, fetch, install);
            // A cancelled dialog or one with no answer leaves the stored options untouched.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(dialog) != true || dialog.Answer == null) return;
            // Options are remembered only after a dialog that returned an answer.
            Core.Settings.Set(settingKey, Ralvenor.Core.Json.Write(dialog.Options.ToJson()));

            Ralvenor.Core.MapAnswer answer;
            try { answer = Ralvenor.Core.MapAnswer.Parse(dialog.Answer); }
            catch (Exception e) { Core.Log.Write("import: bad answer " + e.Message); Ui.Message("התשובה מהשרת לא תקינה."); return; }

            // The window already closed, so a drawing failure is reported instead of escaping.
            Ralvenor.Core.DrawResult result;
            try { result = MapDrawCore.Draw(doc.Database, kind, dialog.Options, answer, Dark()); }
            catch (Exception e) { Core.Log.Write("import: draw failed: " + e); Ui.Message("הייבוא לא הצליח: " + e.Message); return; }

            Core.Log.Write("import: " + kind.Command + " drew " + result.Count + " objects, " + result.Failed
                + " fills failed, " + result.StripesSkipped + " stripes skipped"
                + (result.Plans.Count > 0 ? ", plans " + string.Join(",", result.Plans) : ""));
            // Zooms only when the server sent a bounding box.
            if (answer.Bbox != null) Zoom(doc, answer.Bbox);

            var lines = new List<string>();
            if (answer.Count == 0) lines.Add("לא נמצא כאן כלום מהסוג הזה.");
            lines.AddRange(result.Lines());
            if (answer.Count > 0) lines.Add(result.Count + " אובייקטים יובאו, בקואורדינטות רשת ישראל (ITM, מטרים).");
            // The server may repeat a warning; each distinct text is shown once.
            var warnings = answer.Warnings.Distinct().ToList();
            var text = string.Join("\n", lines) + (warnings.Count > 0 ? "\n\n" + string.Join("\n", warnings) : "");
            // The command line shows a single line, so line breaks become spaces.
            ed.WriteMessage("\nParametriCAD: " + text.Replace("\n", " ") + "\n");
            Core.Log.Write("import: message " + text.Replace("\n", " "));
            // Every result goes to the command line; plans, warnings, empty results and
            // failures also get the modal.
            if (kind.IsPlans || warnings.Count > 0 || answer.Count == 0 || result.Failed > 0 || result.StripesSkipped > 0) Ui.Message(text);
        }

        public static void Zoom(Autodesk.AutoCAD.ApplicationServices.Document doc, double[] b)
        {
            var v = doc.Editor.GetCurrentView();
            // View adds Target to CenterPoint to get drawing coordinates, so the same Target is
            // subtracted here to turn the box centre back into a view centre.
            v.CenterPoint = new Point2d((b[0] + b[2]) / 2 - v.Target.X, (b[1] + b[3]) / 2 - v.Target.Y);
            // Leaves a 15% margin around the box. For example, a box 1000 wide and 200 high with a
            // view aspect of 2 gives w 1150 and h 230. Height becomes max(230, 1150/2) = 575 and
            // width becomes 1150, so both sides fit.
            var w = (b[2] - b[0]) * 1.15; var h = (b[3] - b[1]) * 1.15;
            // Guards against dividing by a zero view height.
            var aspect = v.Width / Math.Max(1e-9, v.Height);
            v.Height = Math.Max(h, w / aspect);
            v.Width = v.Height * aspect;
            doc.Editor.SetCurrentView(v);
        }
    }
}

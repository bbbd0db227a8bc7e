/*
 * Runs a WPF dialog that gathers import options for one ImportKind: where to import (a picked
 * rectangle, the current view, a point, an address or a gush and helka), which parts to include,
 * and which layer to draw into. The constructor builds every section, loads the saved
 * ImportOptions with Set, then calls Refresh. From then on each control change goes through
 * Refresh, and a change of place also goes through Clear. For plan imports the user must first run
 * Search, which sends a request through the call delegate and lists the plans found with ShowList.
 * Run then builds the import request, sends it the same way, and on success stores Options and
 * Answer and sets DialogResult.
 */
using Ralvenor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Wpf = System.Windows;
using Media = System.Windows.Media;
using Contols = System.Windows.Controls;

namespace Ralvenor.Plugin
{
    sealed class ImportWindow : Wpf.Window
    {
        // The caller reads these after the dialog closes.
        public object Answer;
        public ImportOptions Options;

        private readonly ImportKind kind;
        /// <summary>
        /// Optional view of the drawing. Index 2 and index 3 are shown to the user as the area's
        /// size in metres, and all four values go to MapImport.ViewBox; null means there is no
        /// usable view.
        /// </summary>
        private readonly double[] view;
        /// <summary>
        /// Callbacks that receive this window and return picked coordinates, or null when the user
        /// cancels; both are invoked with ?. so either may be null.
        /// </summary>
        private readonly Func<Wpf.Window, double[]> pickBox;
        private readonly Func<Wpf.Window, double[]> pickPoint;
        /// <summary>
        /// Sends a request dictionary and returns the answer object; Search and Run invoke it
        /// through Task.Run so it runs off the UI thread.
        /// </summary>
        private readonly Func<Dictionary<string, object>, object> call;
        private readonly string installId;

        /// <summary>
        /// Assigned in Where; Refresh returns early until they exist because PlaceFields and Get
        /// read them.
        /// </summary>
        private Contols.RadioButton byPick, byView, byPoint, byAddress, byParcel;
        private readonly Contols.TextBox address = new Contols.TextBox();
        private readonly Contols.TextBox gush = new Contols.TextBox { Width = 90 };
        private readonly Contols.TextBox helka = new Contols.TextBox { Width = 90 };
        private Contols.StackPanel parcelRow;
        private Contols.StackPanel pointRow;
        private readonly Contols.TextBlock pointText = Theme.Ltr("");
        /// <summary>
        /// Point picked on screen; ShowList falls back to it when the answer carries no point of
        /// its own.
        /// </summary>
        private double[] point;

        private readonly Contols.ContentControl placeFields = new Contols.ContentControl { Margin = new Wpf.Thickness(0, 10, 0, 0) };
        private readonly Contols.Button search = new Contols.Button
        {
            Content = "חיפוש תוכניות",
            Margin = new Wpf.Thickness(0, 12, 0, 0),
            HorizontalAlignment = Wpf.HorizontalAlignment.Left,
        };
        private readonly Contols.StackPanel results = new Contols.StackPanel { Margin = new Wpf.Thickness(0, 12, 0, 0) };
        private readonly Contols.TextBlock chosen = new Contols.TextBlock { Margin = new Wpf.Thickness(0, 6, 0, 0) };
        /// <summary>
        /// One entry per listed plan, in display order, pairing the plan with its import checkbox
        /// and its colour checkbox; Run reads both checkboxes from here.
        /// </summary>
        private readonly List<(PlanRow plan, Contols.CheckBox use, Contols.CheckBox fill)> rows =
            new List<(PlanRow, Contols.CheckBox, Contols.CheckBox)>();
        /// <summary>
        /// Set by ShowList and cleared by Clear; while it is null the import button stays disabled
        /// for plan imports, so importing needs a search for the current place.
        /// </summary>
        private double[] searchPoint;

        private readonly Contols.CheckBox parcelNumbers = new Contols.CheckBox { Content = "מספרי חלקות וגושים" };
        private readonly Contols.CheckBox gushLines = new Contols.CheckBox { Content = "גבולות גושים, בשכבה נפרדת IMPORT-GUSH" };
        private readonly Contols.CheckBox gvul = new Contols.CheckBox(), plan = new Contols.CheckBox();
        private readonly Contols.CheckBox mavat = new Contols.CheckBox(), kav = new Contols.CheckBox();
        private readonly Contols.CheckBox texts = new Contols.CheckBox { Content = "תוויות תאים (מספר תא, כמו בקבצי מבא\"ת)" };
        private readonly Contols.CheckBox yeud = new Contols.CheckBox { Content = "שם הייעוד בתווית" };
        private readonly Contols.CheckBox planBlock = new Contols.CheckBox { Content = "כל תוכנית כבלוק אחד" };
        private readonly Contols.CheckBox finalOnly = new Contols.CheckBox { Content = "רק ייעודים בתוקף (תוויות של תוכנית ישנה שמוסתרות מתחת לחדשה לא נכנסות)" };
        private readonly Contols.CheckBox include996 = new Contols.CheckBox { Content = "לצבוע גם \"מגבלות בנייה ופיתוח\" (996)" };
        private readonly Contols.RadioButton split = new Contols.RadioButton { GroupName = "planLayers" };
        private readonly Contols.RadioButton single = new Contols.RadioButton { GroupName = "planLayers" };
        private readonly List<Contols.RadioButton> intervals = new List<Contols.RadioButton>();
        private readonly Contols.TextBlock oneMetre = Theme.Note(ImportOptions.OneMetreWarning);
        private readonly Contols.CheckBox elevLabels = new Contols.CheckBox { Content = "תוויות גובה על כל קו חמישי" };

        private readonly Contols.RadioButton newLayer = new Contols.RadioButton { Content = "שכבה חדשה", GroupName = "dest" };
        private readonly Contols.RadioButton oldLayer = new Contols.RadioButton { Content = "שכבה קיימת", GroupName = "dest" };
        private readonly Contols.TextBox layerName = new Contols.TextBox { Width = 230, FlowDirection = Wpf.FlowDirection.LeftToRight };
        private readonly Contols.ComboBox layers = new Contols.ComboBox { Width = 230, FlowDirection = Wpf.FlowDirection.LeftToRight };
        private readonly Contols.TextBlock status = new Contols.TextBlock
        {
            TextWrapping = Wpf.TextWrapping.Wrap,
            Margin = new Wpf.Thickness(0, 0, 0, 6),
        };
        private readonly Contols.Button go = new Contols.Button { IsDefault = true };

        /// <summary>
        /// Stores the dependencies first, because Where, What and Destination use kind and the
        /// delegates while the layout is built.
        /// </summary>
        public ImportWindow(
            ImportKind kind, ImportOptions options, bool dark,
            IList<string> drawingLayers, double[] view,
            Func<Wpf.Window, double[]> pickBox,
            Func<Wpf.Window, double[]> pickPoint,
            Func<Dictionary<string, object>, object> call,
            string installId)
        {
            this.kind = kind;
            this.view = view;
            this.pickBox = pickBox;
            this.pickPoint = pickPoint;
            this.call = call;
            this.installId = installId;
            Theme.Apply(this, dark, kind.Title + " - ParametriCAD");
            go.Content = kind.IsPlans ? "ייבוא התוכניות שסומנו" : "ייבא";

            // Header and footer are docked before the body is added, since LastChildFill gives all
            // remaining space to the last child, here the scrolling body.
            var page = new Contols.DockPanel { LastChildFill = true };
            var head = Theme.Header(kind.Header, kind.Title, kind.Subtitle);
            Contols.DockPanel.SetDock(head, Contols.Dock.Top);
            page.Children.Add(head);
            var foot = Footer();
            Contols.DockPanel.SetDock(foot, Contols.Dock.Bottom);
            page.Children.Add(foot);

            var body = new Contols.StackPanel { Margin = new Wpf.Thickness(0, 16, 0, 0) };
            body.Children.Add(Theme.Section("איפה?", Where()));
            Wpf.UIElement what = What();
            // What returns null for kinds with no content options, and the section is then left
            // out.
            if (what != null) body.Children.Add(Theme.Section("מה?", what));
            body.Children.Add(Theme.Section(kind.IsPlans ? "איך לסדר בשכבות?" : "לאן?",
                kind.IsPlans ? PlanLayers() : Destination(drawingLayers)));
            page.Children.Add(new Contols.ScrollViewer { Content = body, VerticalScrollBarVisibility = Wpf.Controls.ScrollBarVisibility.Auto });
            Content = page;
            // Caps the window at the screen work area so the scroll viewer, not the window,
            // absorbs a tall body.
            MaxHeight = Wpf.SystemParameters.WorkArea.Height;

            // Set checks radio buttons whose Checked handlers call Refresh and Clear; the closing
            // Refresh also covers the cases where no handler fired.
            Set(options);
            Refresh();
        }

        /// <summary>
        /// Builds the place selector. Plan imports offer point, address and parcel, and add the
        /// search button with its results panel; other kinds offer a picked rectangle, the view,
        /// address and parcel.
        /// </summary>
        private Wpf.UIElement Where()
        {
            // Each segment refreshes the fields and then drops any earlier search results, because
            // those belong to the previous place.
            Contols.RadioButton Seg(string text)
            {
                var b = Theme.Styled(new Contols.RadioButton { Content = text, GroupName = "place" }, "Seg");
                b.Checked += delegate { Refresh(); Clear(); };
                return b;
            }
            // All five buttons are created even when some are not shown, so Set, Get and
            // PlaceFields can read every one of them.
            byPick = Seg("סימון על המסך");
            byView = Seg("האזור שעל המסך");
            byPoint = Seg("נקודה על המסך");
            byAddress = Seg("כתובת");
            byParcel = Seg("גוש וחלקה");
            var seg = new Contols.WrapPanel();
            foreach (var r in kind.IsPlans ? new[] { byPoint, byAddress, byParcel }
                : new[] { byPick, byView, byAddress, byParcel })
                seg.Children.Add(r);
            // Editing the address or parcel numbers makes earlier search results stale, so they
            // are cleared.
            foreach (var b in new[] { address, gush, helka })
                b.TextChanged += delegate { Clear(); };
            var outer = new Contols.StackPanel();
            outer.Children.Add(seg);
            outer.Children.Add(placeFields);
            if (kind.IsPlans)
            {
                search.Click += async delegate { await Search(); };
                outer.Children.Add(search);
                outer.Children.Add(results);
            }
            return outer;
        }

        /// <summary>
        /// Returns the input shown under the place selector for the checked option. The parcel and
        /// point rows are built once and reused, so the same controls come back each time Refresh
        /// swaps the content.
        /// </summary>
        private Wpf.UIElement PlaceFields()
        {
            if (byAddress.IsChecked == true) return address;
            if (byParcel.IsChecked == true)
            {
                if (parcelRow != null) return parcelRow;
                parcelRow = new Contols.StackPanel { Orientation = Contols.Orientation.Horizontal };
                parcelRow.Children.Add(new Contols.TextBlock
                {
                    Text = "גוש",
                    VerticalAlignment = Wpf.VerticalAlignment.Center,
                    Margin = new Wpf.Thickness(0, 0, 8, 0),
                });
                parcelRow.Children.Add(gush);
                parcelRow.Children.Add(new Contols.TextBlock
                {
                    Text = "חלקה",
                    VerticalAlignment = Wpf.VerticalAlignment.Center,
                    Margin = new Wpf.Thickness(16, 0, 8, 0),
                });
                parcelRow.Children.Add(helka);
                return parcelRow;
            }
            if (byPoint.IsChecked == true)
            {
                if (pointRow == null)
                {
                    pointRow = new Contols.StackPanel { Orientation = Contols.Orientation.Horizontal };
                    var b = new Contols.Button { Content = "בחירת נקודה" };
                    // Picking a point discards results from the old point; a cancelled pick leaves
                    // the previous point as it was.
                    b.Click += delegate
                    {
                        var p = pickPoint?.Invoke(this);
                        if (p == null) { Say("הבחירה בוטלה.", false); return; }
                        point = p; Clear(); ShowPoint(); Say("", false);
                    };
                    pointRow.Children.Add(b);
                    pointText.VerticalAlignment = Wpf.VerticalAlignment.Center;
                    pointText.Margin = new Wpf.Thickness(12, 0, 0, 0);
                    pointRow.Children.Add(pointText);
                }
                ShowPoint();
                return pointRow;
            }
            if (byPick.IsChecked == true)
                return Theme.Note("בלחיצה על \"ייבא\" החלון ייעלם לרגע: מסמנים שתי פינות של מלבן על המסך. Esc מחזיר לכאן.");
            // For the view option the note shows either the problem ViewBox reports or the rounded
            // size, e.g. sizes 412.6 and 198.2 display as 413 and 198; the computed box is
            // discarded here and worked out again in Run.
            if (view == null) return Theme.Note("אין כרגע מבט מלמעלה על השרטוט.");
            string problem = MapImport.ViewBox(view[0], view[1], view[2], view[3], kind.MaxSide, out _);
            return Theme.Note(problem ?? "האזור שעל המסך: " + Math.Round(view[2]) + " על " + Math.Round(view[3]) + " מטר.");
        }

        /// <summary>
        /// Shows the point as whole-number coordinates left to right, or a right-to-left
        /// placeholder when none is picked yet.
        /// </summary>
        private void ShowPoint()
        {
            pointText.Text = point == null ? "" : F(point[0]) + ", " + F(point[1]);
            if (point == null) { pointText.Text = "עוד לא נבחרה נקודה"; pointText.FlowDirection = Wpf.FlowDirection.RightToLeft; }
            else pointText.FlowDirection = Wpf.FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Rounds to a whole number with invariant culture, e.g. 178234.6 becomes "178235".
        /// </summary>
        private static string F(double v) { return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the per-kind content options: number and gush-line checkboxes for parcels; part,
        /// label and colouring options for plans; interval choices and labels for contours. Any
        /// other kind gets null.
        /// </summary>
        private Wpf.UIElement What()
        {
            var stack = new Contols.StackPanel();
            if (kind == ImportKind.Parcels)
            {
                stack.Children.Add(parcelNumbers);
                stack.Children.Add(gushLines);
            }
            else if (kind.IsPlans)
            {
                gvul.Content = Part("קו כחול", "GVUL");
                plan.Content = Part("קווי ייעודים", "PLAN");
                mavat.Content = Part("צביעת מבא\"ת", "MAVAT");
                kav.Content = Part("קווי בניין", "KAV-BINYAN");
                // Clicking a part rechecks whether at least one part is selected, which Refresh
                // requires before enabling the import button.
                foreach (var b in new[] { gvul, plan, mavat, kav })
                    b.Click += delegate { Refresh(); };
                var row = new Contols.WrapPanel();
                foreach (var b in new[] { gvul, plan, mavat, kav })
                {
                    b.Margin = new Wpf.Thickness(0, 0, 16, 8);
                    row.Children.Add(b);
                }
                stack.Children.Add(row);
                // Refresh enables yeud only while texts is checked.
                texts.Click += delegate { Refresh(); };
                yeud.Margin = new Wpf.Thickness(24, 0, 0, 8);
                foreach (Wpf.UIElement b in new Wpf.UIElement[] { texts, yeud, planBlock, finalOnly, include996 })
                    stack.Children.Add(b);
                stack.Children.Add(Theme.Note(
                    "תוכניות חדשות מצוירות מעל ישנות והצבע אטום: מה שרואים הוא המצב שבתוקף. " +
                    "כל התב\"עות יושבות מתחת לשאר השרטוט."));
            }
            else if (kind == ImportKind.Contours)
            {
                stack.Children.Add(new Contols.TextBlock { Text = "מרווח בין הקווים (מטר)", Margin = new Wpf.Thickness(0, 0, 0, 8) });
                var row = new Contols.WrapPanel { Margin = new Wpf.Thickness(0, 0, 0, 4) };
                // One segment per entry in ImportOptions.Intervals; Tag holds the step, which Set,
                // Get and Refresh compare, and a step of 0 is labelled automatic.
                foreach (int step in ImportOptions.Intervals)
                {
                    var b = Theme.Styled(new Contols.RadioButton
                    {
                        Content = step == 0 ? "אוטומטי" : step.ToString(),
                        GroupName = "interval",
                        Tag = step,
                    }, "Seg");
                    b.Checked += delegate { Refresh(); };
                    intervals.Add(b);
                    row.Children.Add(b);
                }
                stack.Children.Add(row);
                oneMetre.Margin = new Wpf.Thickness(0, 4, 0, 12);
                // The one-metre warning uses the Error brush and is shown by Refresh only while
                // the interval of 1 is checked.
                oneMetre.SetResourceReference(Contols.TextBlock.ForegroundProperty, "Error");
                stack.Children.Add(oneMetre);
                stack.Children.Add(elevLabels);
                stack.Children.Add(Theme.Note("הנתונים ברשת של כ-30 מטר. לא תחליף למדידה."));
            }
            else return null;
            return stack;
        }

        // One checkbox caption: Hebrew first, then the layer in English
        // forced left to right so the characters do not come apart.
        private static Wpf.UIElement Part(string text, string layer)
        {
            var row = new Contols.StackPanel { Orientation = Contols.Orientation.Horizontal };
            row.Children.Add(new Contols.TextBlock { Text = text });
            var name = Theme.Ltr(layer);
            name.Margin = new Wpf.Thickness(6, 0, 0, 0);
            name.FontSize = 11.5;
            name.SetResourceReference(Contols.TextBlock.ForegroundProperty, "Dim");
            row.Children.Add(name);
            return row;
        }

        /// <summary>
        /// Drops search results for plan imports so a changed place cannot be imported with a stale
        /// list; for other kinds, or when nothing is listed, it only refreshes.
        /// </summary>
        private void Clear()
        {
            if (!kind.IsPlans || (searchPoint == null && rows.Count == 0)) { Refresh(); return; }
            searchPoint = null;
            rows.Clear();
            results.Children.Clear();
            Refresh();
        }

        /// <summary>
        /// Checks the input, builds the search request with MapImport.PlansSearch, and sends it off
        /// the UI thread. Both buttons are disabled during the call, and only search is re-enabled
        /// afterwards; Refresh or ShowList then decides whether import is enabled.
        /// </summary>
        private async Task Search()
        {
            ImportOptions options = Get();
            // A point search cannot run before a point is picked; the message asks for one.
            if (options.Place == MapImport.Place.Point && options.Point == null)
            {
                Say("בחרו קודם נקודה על המסך.", true); return;
            }
            string problem;
            var body = MapImport.PlansSearch(options, installId, out problem);
            if (body == null) { Say(problem, true); return; }
            // Clearing before the call means that a failed search leaves searchPoint null, so
            // import stays disabled.
            Clear();
            search.IsEnabled = go.IsEnabled = false;
            Say("מחפש תוכניות במקום…", false);
            object answer;
            try { answer = await Task.Run(() => call(body)); }
            finally { search.IsEnabled = true; }
            if (!Json.Bool(answer, "ok"))
            {
                // The reason code, defaulting to "error", and the list of string sources are
                // turned into the shown message by MapImport.Reason.
                Say("החיפוש לא הצליח: " + MapImport.Reason(Json.Str(answer, "reason") ?? "error",
                    (Json.Arr(answer, "sources") ?? new List<object>()).OfType<string>().ToList()), true);
                Refresh();
                return;
            }
            ShowList(MapAnswer.Parse(answer));
        }

        /// <summary>
        /// Rebuilds the results panel from a parsed answer. It shows what was found, lists each
        /// plan in a scroll box of at most 408 pixels, then shows the warnings and the selection
        /// count. It is internal, so code outside this class can also fill the list.
        /// </summary>
        internal void ShowList(MapAnswer a)
        {
            rows.Clear();
            results.Children.Clear();
            searchPoint = a.Point ?? point;
            string found = a.Found;
            // Adds the parcel to the found text, e.g. found "X" with gush 6100 and helka 12 gives
            // "X, גוש 6100 חלקה 12"; with no found text only the parcel part is shown.
            if (a.ParcelGush != null) found = (found != null ? found + ", " : "") + "גוש " + a.ParcelGush + " חלקה " + a.ParcelHelka;
            if (found != null)
                results.Children.Add(new Contols.TextBlock
                {
                    Text = "נמצא: " + found,
                    TextWrapping = Wpf.TextWrapping.Wrap,
                    Margin = new Wpf.Thickness(0, 0, 0, 8),
                });
            var plans = a.PlansList ?? new List<PlanRow>();
            if (plans.Count == 0)
                results.Children.Add(Theme.Note(a.Warnings.FirstOrDefault(w => !w.Contains("2012")) ?? "לא נמצאו תוכניות במקום הזה."));
            else
            {
                var list = new Contols.StackPanel();
                foreach (var p in plans) list.Children.Add(Row(p));
                var scroll = new Contols.ScrollViewer
                {
                    Content = list,
                    MaxHeight = 408,
                    VerticalScrollBarVisibility = Wpf.Controls.ScrollBarVisibility.Auto,
                };
                var box = new Contols.Border
                {
                    Child = scroll,
                    BorderThickness = new Wpf.Thickness(1),
                    CornerRadius = new Wpf.CornerRadius(4),
                };
                box.SetResourceReference(Contols.Border.BorderBrushProperty, "Line");
                results.Children.Add(box);
            }
            // Warnings containing "2012" are always shown after the list, whether or not plans
            // were found.
            foreach (string warning in a.Warnings.Where(w => w.Contains("2012")))
                results.Children.Add(Theme.Note(warning));
            if (plans.Count > 0) results.Children.Add(chosen);
            Say(plans.Count > 0 ? "נמצאו " + plans.Count + " תוכניות. סמנו מה לייבא." : "", false);
            Refresh();
        }

        /// <summary>
        /// Builds one plan row and records it in rows. Its columns are the import checkbox, a
        /// stretching text block, and the colour checkbox. The defaults come from DefaultOn and
        /// DefaultFill.
        /// </summary>
        private Wpf.UIElement Row(PlanRow p)
        {
            var use = new Contols.CheckBox
            {
                IsChecked = p.DefaultOn,
                VerticalAlignment = Wpf.VerticalAlignment.Top,
                Margin = new Wpf.Thickness(0, 2, 8, 0),
            };
            var fill = new Contols.CheckBox
            {
                Content = "צבע",
                IsChecked = p.DefaultFill,
                FontSize = 11.5,
                VerticalAlignment = Wpf.VerticalAlignment.Top,
                Margin = new Wpf.Thickness(8, 2, 0, 0),
                ToolTip = "לצבוע את התוכנית בצבעי מבא\"ת",
            };
            // Only the import checkbox refreshes, since the colour choice does not affect whether
            // import is enabled; Run reads it directly.
            use.Click += delegate { Refresh(); };
            rows.Add((p, use, fill));
            var grid = new Contols.Grid { Margin = new Wpf.Thickness(8, 6, 8, 6) };
            grid.ColumnDefinitions.Add(new Contols.ColumnDefinition { Width = Wpf.GridLength.Auto });
            grid.ColumnDefinitions.Add(new Contols.ColumnDefinition { Width = new Wpf.GridLength(1, Wpf.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new Contols.ColumnDefinition { Width = Wpf.GridLength.Auto });

            var text = new Contols.StackPanel();
            var head = new Contols.WrapPanel();
            var number = Theme.Ltr(p.Number);
            number.FontWeight = Wpf.FontWeights.SemiBold;
            number.Margin = new Wpf.Thickness(0, 0, 8, 0);
            head.Children.Add(number);
            head.Children.Add(new Contols.TextBlock { Text = Draw.Clip(p.Name, 40), TextTrimming = Wpf.TextTrimming.CharacterEllipsis });
            foreach (string tag in Draw.Tags(p)) head.Children.Add(Theme.Chip(tag));
            text.Children.Add(head);
            // Joins type, status, date and size with " · ", skipping empty values, so a missing
            // date leaves no doubled separator.
            string facts = string.Join(" · ", new[] { p.Type, p.Status, Draw.Date(p.Date), Draw.Size(p.AreaM2) }
                .Where(x => !string.IsNullOrEmpty(x)));
            var sub = new Contols.TextBlock
            {
                Text = facts + " · ייעוד במקום: " + (p.ChangesHere && p.AtPointName != null ? p.AtPointName : "לא משנה כאן"),
                FontSize = 11.5,
                TextWrapping = Wpf.TextWrapping.Wrap,
            };
            sub.SetResourceReference(Contols.TextBlock.ForegroundProperty, "Dim");
            text.Children.Add(sub);

            Contols.Grid.SetColumn(use, 0);
            Contols.Grid.SetColumn(text, 1);
            Contols.Grid.SetColumn(fill, 2);
            grid.Children.Add(use);
            grid.Children.Add(text);
            grid.Children.Add(fill);
            return grid;
        }

        /// <summary>
        /// Builds the layer destination: a new layer named by the user, or an existing drawing
        /// layer from a list sorted case-insensitively. Parcel imports add a note about the
        /// separate IMPORT-GUSH layer.
        /// </summary>
        private Wpf.UIElement Destination(IList<string> drawingLayers)
        {
            foreach (string name in (drawingLayers ?? new string[0]).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                layers.Items.Add(name);
            // Rewrites the box to MapImport.SafeLayer's result whenever that result differs from
            // the trimmed text, and keeps the caret where it was, clamped to the new length. Text
            // that differs only by surrounding spaces is left as typed; Get sanitises the name
            // again.
            layerName.TextChanged += delegate
            {
                string safe = MapImport.SafeLayer(layerName.Text);
                if (safe != layerName.Text.Trim())
                {
                    int at = layerName.CaretIndex;
                    layerName.Text = safe;
                    layerName.CaretIndex = Math.Min(at, safe.Length);
                }
            };
            // Focusing the name box or opening the layer list selects the matching radio button,
            // so the choice follows where the user is working.
            layerName.GotKeyboardFocus += delegate { newLayer.IsChecked = true; };
            layers.DropDownOpened += delegate { oldLayer.IsChecked = true; };

            var g = new Contols.Grid();
            g.ColumnDefinitions.Add(new Contols.ColumnDefinition { Width = new Wpf.GridLength(120) });
            g.ColumnDefinitions.Add(new Contols.ColumnDefinition());
            g.RowDefinitions.Add(new Contols.RowDefinition());
            g.RowDefinitions.Add(new Contols.RowDefinition());
            newLayer.VerticalAlignment = oldLayer.VerticalAlignment = Wpf.VerticalAlignment.Center;
            layerName.HorizontalAlignment = layers.HorizontalAlignment = Wpf.HorizontalAlignment.Left;
            layerName.Margin = new Wpf.Thickness(0, 0, 0, 8);
            Add(newLayer, 0, 0); Add(layerName, 0, 1);
            Add(oldLayer, 1, 0); Add(layers, 1, 1);
            // With no drawing layers the existing-layer option is disabled; Set then falls back to
            // a new layer.
            if (layers.Items.Count == 0) oldLayer.IsEnabled = layers.IsEnabled = false;
            if (kind != ImportKind.Parcels) return g;
            var stack = new Contols.StackPanel();
            stack.Children.Add(g);
            stack.Children.Add(Theme.Note("בשכבה חדשה, גבולות הגושים נכנסים לשכבה נפרדת IMPORT-GUSH. בשכבה קיימת, הכול נכנס אליה."));
            return stack;

            // Local helper placing an element at row r and column c of the grid g.
            void Add(Wpf.UIElement e, int r, int c)
            {
                Contols.Grid.SetRow(e, r); Contols.Grid.SetColumn(e, c); g.Children.Add(e);
            }
        }

        /// <summary>
        /// Offers the two plan layer layouts, one layer per part or one layer per plan, each with a
        /// sample name underneath; Get reads only split.IsChecked.
        /// </summary>
        private Wpf.UIElement PlanLayers()
        {
            Contols.StackPanel Opt(string text, string sample)
            {
                var stack = new Contols.StackPanel();
                stack.Children.Add(new Contols.TextBlock { Text = text });
                var example = Theme.Ltr(sample);
                example.FontSize = 11.5;
                example.HorizontalAlignment = Wpf.HorizontalAlignment.Left;
                example.SetResourceReference(Contols.TextBlock.ForegroundProperty, "Dim");
                stack.Children.Add(example);
                return stack;
            }
            split.Content = Opt("שכבות נפרדות לכל חלק", "507-0634923 GVUL / PLAN / MAVAT / KAV-BINYAN");
            single.Content = Opt("שכבה אחת לכל תוכנית", "507-0634923");
            split.VerticalContentAlignment = single.VerticalContentAlignment = Wpf.VerticalAlignment.Top;
            var stack = new Contols.StackPanel();
            stack.Children.Add(split); stack.Children.Add(single);
            return stack;
        }

        /// <summary>
        /// Builds the footer with the status line, the attribution note and the buttons. Cancel is
        /// IsCancel and go is IsDefault, so Esc and Enter trigger them.
        /// </summary>
        private Wpf.FrameworkElement Footer()
        {
            var panel = new Contols.StackPanel { Margin = new Wpf.Thickness(16, 4, 16, 16) };
            status.SetResourceReference(Contols.TextBlock.ForegroundProperty, "Dim");
            panel.Children.Add(status);
            var source = Theme.Note(Source());
            source.Margin = new Wpf.Thickness(0, 0, 0, 12);
            panel.Children.Add(source);
            var row = new Contols.StackPanel { Orientation = Contols.Orientation.Horizontal, HorizontalAlignment = Wpf.HorizontalAlignment.Right };
            var cancel = new Contols.Button { Content = "ביטול", IsCancel = true, Margin = new Wpf.Thickness(8, 0, 0, 0) };
            Theme.Styled(go, "Primary");
            go.Click += async delegate { await Run(); };
            row.Children.Add(cancel);
            row.Children.Add(go);
            panel.Children.Add(row);
            return panel;
        }

        /// <summary>
        /// Attribution note per kind; any kind not matched above gets the OpenStreetMap text.
        /// </summary>
        private string Source()
        {
            if (kind == ImportKind.Parcels) return "מקור: המרכז למיפוי ישראל. הייחוס נכנס לשכבה IMPORT-ATTRIBUTION.";
            if (kind.IsPlans) return "מקור: מינהל התכנון, ברישיון CC BY. הייחוס נכנס לשכבה IMPORT-ATTRIBUTION.";
            if (kind == ImportKind.Contours) return "מקור: נתוני הגובה SRTM של NASA. הייחוס נכנס לשכבה IMPORT-ATTRIBUTION.";
            return "מקור: OpenStreetMap (ODbL), דרך Geofabrik. הייחוס נכנס לשכבה IMPORT-ATTRIBUTION.";
        }

        /// <summary>
        /// Copies saved options into the controls. For plans, Pick is ignored and a place other
        /// than address or parcel becomes point; for other kinds, Pick wins over place and anything
        /// else becomes view.
        /// </summary>
        private void Set(ImportOptions o)
        {
            point = o.Point;
            if (kind.IsPlans)
                (o.Place == MapImport.Place.Address ? byAddress : o.Place == MapImport.Place.Parcel ? byParcel : byPoint).IsChecked = true;
            else
                (o.Pick ? byPick : o.Place == MapImport.Place.Address ? byAddress : o.Place == MapImport.Place.Parcel ? byParcel : byView).IsChecked = true;
            address.Text = o.Address; gush.Text = o.Gush; helka.Text = o.Helka;

            parcelNumbers.IsChecked = o.ParcelNumbers;
            gushLines.IsChecked = o.GushLines;
            gvul.IsChecked = o.Gvul;
            plan.IsChecked = o.Plan;
            mavat.IsChecked = o.Mavat;
            kav.IsChecked = o.KavBinyan;
            texts.IsChecked = o.Texts;
            yeud.IsChecked = o.Yeud;
            planBlock.IsChecked = o.PlanBlock;
            finalOnly.IsChecked = o.FinalOnly;
            include996.IsChecked = o.Include996;
            (o.SplitLayers ? split : single).IsChecked = true;
            // The interval radio whose Tag equals o.Interval is checked; if none matches, none is
            // checked and Get reads 0.
            foreach (var b in intervals) b.IsChecked = (int)(b.Tag ?? 0) == o.Interval;
            elevLabels.IsChecked = o.ElevLabels;

            // An empty saved name falls back to kind.DefaultLayer, then to "". Setting Text runs
            // the sanitising TextChanged handler.
            layerName.Text = o.LayerName.Length > 0 ? o.LayerName : kind.DefaultLayer ?? "";
            (o.NewLayer || layers.Items.Count == 0 ? newLayer : oldLayer).IsChecked = true;
            // The saved layer is selected only when it still exists in the drawing; otherwise the
            // first layer is selected so an existing-layer choice always has a value.
            if (!o.NewLayer && layers.Items.Contains(o.LayerName)) layers.SelectedItem = o.LayerName;
            else if (layers.Items.Count > 0) layers.SelectedIndex = 0;
        }

        /// <summary>
        /// Reads the controls back into a fresh ImportOptions, starting from the kind's defaults so
        /// fields the form does not show keep their default values.
        /// </summary>
        private ImportOptions Get()
        {
            var o = ImportOptions.Defaults(kind);
            o.Pick = byPick.IsChecked == true;
            // Precedence is address, parcel, point, then view when none of those is checked.
            o.Place = byAddress.IsChecked == true ? MapImport.Place.Address
                : byParcel.IsChecked == true ? MapImport.Place.Parcel
                : byPoint.IsChecked == true ? MapImport.Place.Point : MapImport.Place.View;
            o.Point = point; o.Address = address.Text; o.Gush = gush.Text; o.Helka = helka.Text;
            o.ParcelNumbers = parcelNumbers.IsChecked == true;
            o.GushLines = gushLines.IsChecked == true;
            o.Gvul = gvul.IsChecked == true; o.Plan = plan.IsChecked == true;
            o.Mavat = mavat.IsChecked == true; o.KavBinyan = kav.IsChecked == true;
            o.Texts = texts.IsChecked == true; o.Yeud = yeud.IsChecked == true;
            o.PlanBlock = planBlock.IsChecked == true;
            o.FinalOnly = finalOnly.IsChecked == true;
            o.Include996 = include996.IsChecked == true;
            o.SplitLayers = split.IsChecked == true;
            o.Interval = (int)(intervals.FirstOrDefault(r => r.IsChecked == true)?.Tag ?? 0);
            o.ElevLabels = elevLabels.IsChecked == true;
            o.NewLayer = newLayer.IsChecked == true;
            // A new layer name is sanitised; an existing-layer choice with nothing selected gives
            // "", which Run rejects.
            o.LayerName = o.NewLayer ? MapImport.SafeLayer(layerName.Text) : (layers.SelectedItem as string ?? "");
            return o;
        }

        /// <summary>
        /// Brings derived UI state into line with the controls: the place fields, the yeud
        /// enablement and the one-metre warning. For plans it also sets the selection count and the
        /// import gate. For example, 2 of 5 plans ticked with only GVUL checked enables import,
        /// provided a search has set searchPoint.
        /// </summary>
        private void Refresh()
        {
            if (byPick == null) return;
            placeFields.Content = PlaceFields();
            yeud.IsEnabled = texts.IsChecked == true;
            oneMetre.Visibility = intervals.Any(r => r.IsChecked == true && (int)(r.Tag ?? 0) == 1)
                ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            if (!kind.IsPlans) return;
            int selected = rows.Count(r => r.use.IsChecked == true);
            chosen.Text = "נבחרו " + selected + " מתוך " + rows.Count;
            bool anything = gvul.IsChecked == true || plan.IsChecked == true
                || mavat.IsChecked == true || kav.IsChecked == true;
            go.IsEnabled = searchPoint != null && selected > 0 && anything;
            search.Visibility = Wpf.Visibility.Visible;
        }

        /// <summary>
        /// Sets the status text and picks the Error or Dim brush by resource reference, so a theme
        /// change still applies.
        /// </summary>
        private void Say(string text, bool error)
        {
            status.Text = text;
            status.SetResourceReference(Contols.TextBlock.ForegroundProperty, error ? "Error" : "Dim");
        }

        /// <summary>
        /// Validates the input, builds the request, and sends it off the UI thread; on success it
        /// hands the result back through Options, Answer and DialogResult.
        /// </summary>
        private async Task Run()
        {
            ImportOptions options = Get();
            string problem;
            Dictionary<string, object> body;
            if (kind.IsPlans)
            {
                // Every ticked plan is imported; the ticked ones whose colour box is cleared also
                // go into a second list of plans to import without colour.
                var ticked = rows.Where(r => r.use.IsChecked == true).ToList();
                body = MapImport.PlansImport(options, searchPoint,
                    ticked.Select(r => r.plan.Number).ToList(),
                    ticked.Where(r => r.fill.IsChecked != true).Select(r => r.plan.Number).ToList(),
                    installId, out problem);
                if (body == null) { Say(problem, true); return; }
            }
            else
            {
                // Non-plan imports need a layer name, or a selected existing layer, before
                // anything is picked.
                if (options.LayerName.Length == 0)
                {
                    Say(options.NewLayer ? "תנו שם לשכבה." : "בחרו שכבה.", true);
                    return;
                }
                // box stays null for address and parcel places; Body2 then takes the place from
                // options.
                double[] box = null;
                if (options.Pick)
                {
                    // The pick callback receives this window; a cancelled pick is reported as a
                    // neutral message, not an error.
                    double[] corners = pickBox?.Invoke(this);
                    if (corners == null) { Say("הסימון בוטל.", false); return; }
                    // CornerBox checks the picked corners against kind.MaxSide and either returns
                    // a problem or fills box.
                    problem = MapImport.CornerBox(corners[0], corners[1], corners[2], corners[3], kind.MaxSide, out box);
                    if (problem != null) { Say(problem, true); return; }
                }
                else if (options.Place == MapImport.Place.View)
                {
                    if (view == null) { Say("אין כרגע מבט מלמעלה על השרטוט.", true); return; }
                    problem = MapImport.ViewBox(view[0], view[1], view[2], view[3], kind.MaxSide, out box);
                    if (problem != null) { Say(problem, true); return; }
                }
                body = MapImport.Body2(kind, options, box, installId, out problem);
                if (body == null) { Say(problem, true); return; }
            }
            // Disabling import during the call stops a second request from starting while one is
            // running.
            go.IsEnabled = false;
            Say(kind.IsPlans ? "מייבא את התוכניות שסומנו… תוכנית גדולה יכולה לקחת עד דקה." : "מייבא... זה יכול לקחת עד דקה.", false);
            object answer = await Task.Run(() => call(body));
            go.IsEnabled = true;
            if (!Json.Bool(answer, "ok"))
            {
                // Failure keeps the dialog open with the reason and sources, and Refresh restores
                // the plan import gate.
                Say("הייבוא לא הצליח: " + MapImport.Reason(Json.Str(answer, "reason") ?? "error",
                    (Json.Arr(answer, "sources") ?? new List<object>()).OfType<string>().ToList()), true);
                Refresh();
                return;
            }
            // Setting DialogResult closes the dialog shown with ShowDialog, and the caller then
            // reads Options and Answer.
            Options = options; Answer = answer; DialogResult = true;
        }
    }
}

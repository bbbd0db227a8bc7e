using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Ralvenor.Core;
using FrameworkElement = System.Windows.FrameworkElement;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Keyboard = System.Windows.Input.Keyboard;
using Path = System.IO.Path;
using Visibility = System.Windows.Visibility;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// The assistant panel: the person's requests go to an AI coding tool, with the
    /// drawing's context attached. Installing a tool is a button; it runs that maker's
    /// own installer. Every process is backgrounded and reports back, because AutoCAD
    /// freezes anything that waits.
    /// </summary>
    internal sealed class AiPane : UserControl
    {
        private enum St { Unknown, Checking, Missing, Installing, SignedOut, SigningIn, AgyWindow, Ready, Failed }

        private bool dark;

        // false while installing from here is switched off.
        private bool installAllowed;
        private Grid root;
        private int rows;
        /// <summary>
        /// These four arrays are indexed by (int)Provider, one slot per tool.
        /// </summary>
        private readonly St[] state = new St[3];
        private readonly ToolStatus[] found = new ToolStatus[3];
        private readonly string[] progress = new string[3];
        private readonly string[] failure = new string[3];

        private RadioButton[] segs;
        private Ellipse[] dots;
        private StackPanel chip;
        private string latest;

        // What's new: a strip across the top of the panel, collapsed to its list.
        private bool newsOpen;

        // Turn and elapsed are stamped at send, so a message never annotates a later turn.
        private readonly List<Msg> msgs = new List<Msg>();
        /// <summary>
        /// This holds the first message of each step run the person unfolded.
        /// </summary>
        private readonly HashSet<Msg> open = new HashSet<Msg>();
        private bool running;
        private int turn;
        private DateTime started;
        private StackPanel chat;
        private ScrollViewer scroll;
        private TextBox input;
        private Button send;
        private TextBlock working;
        private TextBlock hint;
        private string draft = "";          // survives a rebuild
        private readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        private const string Footer = "הבקשה עוברת לכלי שבחרתם, בחשבון שלכם. כל פקודה = צעד UNDO אחד.";
        private string conversation;
        private int turns;
        // Advanced by NewConversation: a run still going when it changes keeps off the new one.
        private int generation;

        // Not persisted: a wrong answer fixes itself on AutoCAD's next restart.
        private static bool claudeFallback;
        private BridgeServer bridge;
        private Process job;

        // What the person wrote this conversation.
        private readonly List<string> said = new List<string>();

        // Files the person attached this conversation.
        private readonly List<string> picked = new List<string>();
        private readonly HashSet<string> codeOpen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private StackPanel toolsPanel;
        private Button toolsLink;
        private bool toolsOpen;
        private bool examplesOpen;

        private bool? answer;
        private Msg asking;
        private int askLeft;
        private readonly object gate = new object();
        public AiPane(bool dark)
        {
            this.dark = dark;
            for (int i = 0; i < 3; i++) state[i] = St.Unknown;
            // One timer drives both the elapsed-seconds line of a running turn and the approval
            // countdown.
            tick.Tick += delegate
            {
                if (working != null) working.Text = "עובד… " + (int)(DateTime.Now - started).TotalSeconds + " שנ'";
                AskTick();
            };
            Retheme(dark);
        }

        /// <summary>
        /// A design-time snapshot, nothing else: renders this exact control with canned data,
        /// no tool is checked, nothing is shown or run.
        /// </summary>
        internal void Preview(string[] states, ToolStatus[] tools, List<Msg> messages, bool busy)
        {
            for (int i = 0; i < 3; i++)
            {
                // Each entry must name an St member, or Enum.Parse throws. Both arrays need at
                // least three entries.
                state[i] = (St)Enum.Parse(typeof(St), states[i]);
                found[i] = tools[i];
            }
            msgs.Clear();
            msgs.AddRange(messages);
            // turn is set to the highest turn present, so step runs from earlier turns preview
            // folded.
            turn = messages.Count == 0 ? 0 : messages.Max(delegate(Msg m) { return m.Turn; });
            running = busy;
            installAllowed = true;
            started = DateTime.Now.AddSeconds(-12);
            Build();
        }

        /// <summary>The chosen tool, kept in the settings.</summary>
        private Provider Current
        {
            // TryParse leaves p at the first Provider value when the stored text names no
            // provider. Nothing stored reads as Claude.
            get { Provider p; Enum.TryParse(Settings.Get("aiProvider") ?? "Claude", out p); return p; }
            set { Settings.Set("aiProvider", value.ToString()); }
        }

        /// <summary>Rebuild in this window's colours.</summary>
        public void Retheme(bool d)
        {
            dark = d;
            // Clearing first keeps one theme dictionary at a time. The SetResourceReference
            // brushes follow the new one.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(Theme.Load(d));
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            SetResourceReference(BackgroundProperty, "Bg");
            SetResourceReference(ForegroundProperty, "Text");
            Build();
        }

        private void Build()
        {
            // Build replaces every control and reassigns every control field. Tool states,
            // messages and conversation fields survive, and so does the text being typed.
            if (input != null) draft = input.Text;
            root = new Grid();
            rows = 0;

            DockPanel head = new DockPanel { Margin = new Thickness(8, 6, 8, 2) };
            StackPanel side = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            side.Children.Add(Small("↻", "בדיקה מחדש של הכלי", delegate { Check(Current); }));
            side.Children.Add(Small("שיחה חדשה", "מתחילים שיחה חדשה", NewConversation).Also(delegate(Button b) { b.Margin = new Thickness(0); }));
            DockPanel.SetDock(side, Dock.Right);
            head.Children.Add(side);

            WrapPanel row = new WrapPanel();
            segs = new RadioButton[3];
            dots = new Ellipse[3];
            foreach (Provider p in Enum.GetValues(typeof(Provider)))
            {
                dots[(int)p] = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
                StackPanel face = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                face.Children.Add(dots[(int)p]);
                face.Children.Add(new TextBlock { Text = Ai.Label(p) });
                segs[(int)p] = Theme.Styled(new RadioButton
                {
                    Content = face, GroupName = "provider", IsChecked = p == Current,
                    Margin = new Thickness(0, 0, 0, 2), Padding = new Thickness(7, 2, 7, 2), FontSize = 12,
                }, "Seg");
                segs[(int)p].Checked += delegate
                {
                    // Re-checking the provider that is already current neither resets the
                    // conversation nor probes again.
                    if (p == Current) return;
                    Current = p;
                    // A new tool starts a new conversation, since conversation and turns belong to
                    // the tool that produced them.
                    NewConversation();
                    Check(p);
                };
                row.Children.Add(segs[(int)p]);
            }
            head.Children.Add(row);
            Add(head);

            chip = new StackPanel { Margin = new Thickness(8, 0, 8, 4) };
            Add(chip);

            latest = Updates.Notice();
            if (latest != null)
            {
                StackPanel card = new StackPanel();
                WrapPanel line = new WrapPanel();
                line.Children.Add(new TextBlock { Text = "יש גרסה חדשה (" + latest.Replace("0.7.0-", "") + ")", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
                line.Children.Add(Small("להורדה", Updates.Download, delegate
                {
                    if (Updates.AllowedUrl(Updates.Download)) Browse(Updates.Download);
                }));
                // At most eight notes are shown; more is how many were left out, shown as a single
                // "more" line.
                List<string> notes = Updates.WhatsNew(8, out int more);
                if (notes.Count > 0) line.Children.Add(Small(newsOpen ? "מה חדש ▴" : "מה חדש ▾", "מה נוסף מאז הגרסה שלך", NewsToggle));
                line.Children.Add(Small("×", "להסתיר עד הגרסה הבאה", Dismiss));
                card.Children.Add(line);
                if (newsOpen)
                {
                    foreach (string n in notes)
                        card.Children.Add(new TextBlock { Text = "• " + n, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0) });
                    if (more > 0)
                        card.Children.Add(new TextBlock { Text = "ועוד…", FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0) }
                            .Also(delegate(TextBlock t) { t.SetResourceReference(TextBlock.ForegroundProperty, "Dim"); }));
                }
                Border note = new Border { Child = card, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8, 0, 8, 4), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(0, 0, 3, 0) };
                note.SetResourceReference(Border.BackgroundProperty, "Field");
                note.SetResourceReference(Border.BorderBrushProperty, "Accent");
                Add(note);
            }

            chat = new StackPanel { Margin = new Thickness(8, 2, 8, 6) };
            scroll = new ScrollViewer { Content = chat, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Border log = new Border { Child = scroll, BorderThickness = new Thickness(0, 1, 0, 1) };
            log.SetResourceReference(Border.BorderBrushProperty, "Line");
            Add(log, fill: true);

            // The saved commands; one click opens a saved one to read, run or delete.
            // Collapsed to its link.
            toolsPanel = new StackPanel { Margin = new Thickness(8, 4, 8, 0) };
            Add(new ScrollViewer { Content = toolsPanel, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Grid inputRow = new Grid { Margin = new Thickness(8, 6, 8, 0) };
            inputRow.ColumnDefinitions.Add(new ColumnDefinition());
            inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            input = new TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                Height = double.NaN, MinHeight = 32, MaxHeight = 84,    // NaN is "auto"
                VerticalContentAlignment = VerticalAlignment.Top,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 4, 0, 4),
                Text = draft,
            };
            // The prompt, a sibling the caret ignores.
            hint = new TextBlock { Text = "מה לשרטט או לשנות?", IsHitTestVisible = false, Margin = new Thickness(9, 6, 9, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
            input.TextChanged += delegate { hint.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            // This is set once here as well, because a restored draft may already fill the box.
            hint.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Ctrl+Enter sends; plain Enter writes a new line.
            input.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // The modifier must be exactly Ctrl, so Ctrl+Shift+Enter still writes a line.
                // Handled stops the box from inserting the newline.
                if (e.Key == System.Windows.Input.Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    Send();
                }
            };
            // The palette keeps the keyboard while the box has focus, so typing reaches the box
            // instead of AutoCAD's command line.
            input.GotKeyboardFocus += delegate (object s, System.Windows.Input.KeyboardFocusChangedEventArgs e) { AiPalette.KeepFocus(true); };
            input.LostKeyboardFocus += delegate (object s, System.Windows.Input.KeyboardFocusChangedEventArgs e) { AiPalette.KeepFocus(false); };
            Grid field = new Grid();
            field.Children.Add(input);
            field.Children.Add(hint);
            send = Theme.Styled(new Button { MinWidth = 56, Padding = new Thickness(10, 0, 10, 0), ToolTip = "Ctrl+Enter. " + Footer, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom }, "Primary");
            send.Click += delegate { if (running) Stop(); else Send(); };
            Grid.SetColumn(send, 1);
            inputRow.Children.Add(field);
            inputRow.Children.Add(send);
            Add(inputRow);

            WrapPanel foot = new WrapPanel { Margin = new Thickness(8, 3, 8, 6) };
            foot.Children.Add(Small("צירוף שרטוט…", "צירוף שרטוט DWG/DXF: העוזר יוכל לקרוא את הקובץ ולייבא ממנו בלוקים. הקובץ עצמו לא משתנה.", Attach));
            toolsLink = Small("הכלים שלי", "הפקודות ששמרתם", delegate { toolsOpen = !toolsOpen; RenderTools(); });
            foot.Children.Add(toolsLink);
            Add(foot);

            Content = root;
            RenderChip();
            RenderTools();
            RenderChat();
        }

        /// <summary>One more row of the panel; a filled row takes the remaining height.</summary>
        private void Add(UIElement e, bool fill = false)
        {
            // Rows are numbered in the order Add is called; Build restarts the count at 0.
            root.RowDefinitions.Add(new RowDefinition { Height = fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(e, rows++);
            root.Children.Add(e);
        }

        /// <summary>A flat text-coloured button that takes no horizontal stretch.</summary>
        private static Button Small(string text, string tip, System.Action a)
        {
            Button b = Theme.Styled(new Button { Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center }, "Link");
            b.Click += delegate { a(); };
            return b;
        }

        /// <summary>Check every tool, so each chip already knows where it stands when clicked.</summary>
        public void CheckAll()
        {
            new Thread(delegate ()
            {
                installAllowed = Api.InstallAllowed(Settings.InstallId());
                // installAllowed comes from the network on this thread. The chip is redrawn on the
                // UI thread afterwards.
                Dispatcher.BeginInvoke(new System.Action(RenderChip));
            }) { IsBackground = true, Name = "ralvenor-ai-flags" }.Start();
            foreach (Provider p in Enum.GetValues(typeof(Provider))) Check(p);
        }

        /// <summary>Detected off the UI thread: each probe is a process launch with a timeout.</summary>
        private void Check(Provider p)
        {
            int i = (int)p;
            // There is never a second probe while a probe, an install or a sign-in is under way
            // for this tool. Setting Checking would otherwise replace Installing or SigningIn.
            if (state[i] == St.Checking || state[i] == St.Installing || state[i] == St.SigningIn) return;
            state[i] = St.Checking;
            RenderChip();
            new Thread(delegate ()
            {
                ToolStatus status = Ai.Detect(p);
                Log.Write("ai: detect " + p + (status.Installed ? " installed " + (status.Version ?? "?") + (status.SignedIn ? ", signed in" : ", not signed in") : " missing"));
                Ui(delegate
                {
                    found[i] = status;
                    // The found details are always kept, but the state moves only if it is still
                    // Checking. If the person started an install or sign-in meanwhile, that state
                    // wins.
                    if (state[i] == St.Checking) state[i] = status.Installed ? (status.SignedIn ? St.Ready : St.SignedOut) : St.Missing;
                    RenderChip();
                });
            }) { IsBackground = true, Name = "ralvenor-ai-detect" }.Start();
        }

        private void RenderChip()
        {
            if (chip == null) return;
            // The type picker tells, at a glance, which tool is connected: green when ready,
            // amber when it needs a step first, a dim dot for one not checked or not installed.
            for (int k = 0; k < 3; k++)
            {
                dots[k].SetResourceReference(Shape.FillProperty,
                    state[k] == St.Ready ? "Ok" : state[k] == St.SignedOut || state[k] == St.AgyWindow ? "Warn" : "Line");
            }
            for (int k = 0; k < 3; k++)
            {
                ToolStatus t = found[k];
                segs[k].ToolTip = state[k] == St.Ready ? "מחובר" + (t != null && t.Email != null ? " · " + t.Email : "") + (t != null && t.Version != null ? " · גרסה " + Version(t.Version) : "")
                    : state[k] == St.SignedOut ? "מותקן, לא מחובר"
                    : state[k] == St.Missing ? "לא מותקן"
                    : state[k] == St.Failed ? "משהו לא הצליח" : null;
            }
            chip.Children.Clear();
            Provider p = Current;
            int i = (int)p;
            ToolStatus s = found[i];
            // The chip is hidden only when the chosen tool is Ready; every other state shows a
            // line.
            chip.Visibility = state[i] == St.Ready ? Visibility.Collapsed : Visibility.Visible;
            TextBlock line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
            chip.Children.Add(line);
            switch (state[i])
            {
                case St.Unknown:
                case St.Checking:
                    line.Text = "בודק אם " + Ai.Label(p) + " מותקן…";
                    break;
                case St.SignedOut:
                    line.Text = "מותקן, לא מחובר" + (s != null && s.Version != null ? " · גרסה " + Version(s.Version) : "");
                    chip.Children.Add(Action("התחברות", delegate { SignIn(p); }, false));
                    break;
                case St.Missing:
                    Installer inst = Ai.Installer(p);
                    line.Text = Ai.Label(p) + " לא מותקן.";
                    if (!installAllowed)
                    {
                        chip.Children.Add(Theme.Note("ההתקנה מכאן כבויה כרגע (או שאין חיבור לשרת). אפשר להתקין לפי ההוראות באתר."));
                        chip.Children.Add(LinkButton("איך מתקינים בעצמי", delegate { Browse("https://cadvendor.example/cad/ai.html#install"); }));
                    }
                    else
                    {
                        TextBlock warn = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 6) };
                        warn.Inlines.Add("יותקן " + Ai.Label(p) + " של " + inst.Maker + " מהאתר שלהם, בתנאים שלהם (");
                        Hyperlink terms = new Hyperlink(new Run("התנאים"));
                        terms.Click += delegate { Browse(inst.Terms); };
                        terms.SetResourceReference(TextElement.ForegroundProperty, "Accent");
                        warn.Inlines.Add(terms);
                        warn.Inlines.Add("). אצלנו לא נשמר כלום.");
                        chip.Children.Add(warn);
                        chip.Children.Add(Action("התקנה בלחיצה", delegate { Install(p); }, primary: true));
                    }
                    break;
                case St.Installing:
                    line.Text = "מתקין את " + Ai.Label(p) + "… (עד 2 דקות)";
                    if (progress[i] != null)
                        chip.Children.Add(Theme.Ltr(Cut(progress[i], 80)).Also(delegate(TextBlock t) { t.FontSize = 11; t.SetResourceReference(TextBlock.ForegroundProperty, "Dim"); }));
                    break;
                case St.SigningIn:
                    line.Text = "נפתח דפדפן להתחברות ל-" + Ai.Label(p) + ". מתחברים שם וחוזרים לכאן (עד 5 דקות).";
                    break;
                case St.AgyWindow:
                    line.Text = "ההתחברות לגוגל נעשית בחלון קטן אחד שנפתח פעם אחת (Antigravity, הכלי של גוגל): בוחרים שם \"Sign in with Google\", מתחברים בדפדפן ומדביקים את הקוד בחלון. אחר כך הוא נסגר והעוזר מוכן.";
                    chip.Children.Add(Action("פתיחת חלון ההתחברות", delegate { AgyWindow(); }, primary: true));
                    break;
                case St.Failed:
                    line.Text = failure[i] ?? "משהו לא הצליח.";
                    line.SetResourceReference(TextBlock.ForegroundProperty, "Error");
                    WrapPanel bar = new WrapPanel();
                    bar.Children.Add(Action("לנסות שוב", delegate { state[i] = St.Unknown; Check(p); }, primary: false));
                    bar.Children.Add(LinkButton("איך מתקינים או מתחברים בעצמי", delegate { Browse("https://cadvendor.example/cad/ai.html#install"); }));
                    chip.Children.Add(bar);
                    break;
            }
        }

        /// <summary>
        /// When no word starts with a digit, the whole text is returned.
        /// </summary>
        private static string Version(string v)
        {
            // `--version` prints "2.1.153 (Claude Code)": keep the number.
            return v.Split(' ').FirstOrDefault(delegate(string x) { return x.Length > 0 && char.IsDigit(x[0]); }) ?? v;
        }

        private Button Action(string text, System.Action a, bool primary = false)
        {
            Button b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 8, 0), MinWidth = 0, Height = 26, Padding = new Thickness(10, 0, 10, 0), FontSize = 12 };
            if (primary) Theme.Styled(b, "Primary");
            b.Click += delegate { a(); };
            return b;
        }

        private static Button LinkButton(string text, System.Action a)
        {
            Button b = Theme.Styled(new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 8, 0), VerticalAlignment = VerticalAlignment.Center }, "Link");
            b.Click += delegate { a(); };
            return b;
        }

        private static void Browse(string url)
        {
            // UseShellExecute must be true for a URL to open in the default browser under .NET. A
            // failure is only logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("ai: browser " + ex.Message); }
        }

        /// <summary>Install the tool with its own maker's installer, in the background. The terms it runs under are the maker's, shown above the button that does it.</summary>
        private void Install(Provider p)
        {
            int i = (int)p;
            if (state[i] == St.Installing) return;
            state[i] = St.Installing;
            progress[i] = null;
            RenderChip();
            new Thread(delegate ()
            {
                Installer inst = Ai.Installer(p);
                string why = null;
                try
                {
                    // Permission is asked again on the worker just before installing, not taken
                    // from when the button was drawn.
                    if (!Api.InstallAllowed(Settings.InstallId()))
                    {
                        installAllowed = false;
                        throw new InvalidOperationException("ההתקנה בלחיצה כבויה כרגע. אפשר להתקין לפי ההוראות באתר של היצרן.");
                    }
                    // There are at most two attempts. The second happens only when the first
                    // failed with TemporaryDig.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        Log.Write("ai: install " + p + " from " + inst.Url + (attempt > 0 ? " (retry)" : ""));
                        // Each attempt gets up to five minutes (5 * 60 * 1000 ms). Every non-empty
                        // output line replaces the progress shown in the chip, cut to 80
                        // characters.
                        ValueTuple<int, string> r = Spawn.Run(Ai.PowerShell, Ai.InstallArgs(inst), 5 * 60 * 1000, inst.Env, delegate (string l)
                        {
                            // Each non-empty output line is shown as progress.
                            if (l.Trim().Length > 0) Ui(delegate { progress[i] = l.Trim(); RenderChip(); });
                        }, true);
                        string exe = Spawn.Find(Ai.Program(p));
                        // The version probe gets 10 seconds. When the program is not found, the
                        // version exit is -1, so the attempt cannot count as success.
                        ValueTuple<int, string> ver = exe == null ? (-1, "") : Spawn.Run(exe, new[] { "--version" }, 10 * 1000);
                        Log.Write("ai: install " + p + " exit " + r.Item1 + ", exe " + (exe ?? "not found") + ", version exit " + ver.Item1 + " | " + Tail(r.Item2, 600));
                        // Success means the program is really there, not merely that PowerShell
                        // returned: exit codes from these publishers are not a contract.
                        if (r.Item1 == 0 && exe != null && ver.Item1 == 0) { why = null; break; }
                        // Exit codes -1 and 0 are not classified. Only other codes go to
                        // Ai.Problem, and exit 0 with no program found gets its own message.
                        Ai.InstallProblem kind = r.Item1 == -1 ? Ai.InstallProblem.Unknown
                            : r.Item1 == 0 ? Ai.InstallProblem.Unknown : Ai.Problem(r.Item1, r.Item2);
                        why = r.Item1 == 0 ? "ההתקנה הסתיימה, אבל " + Ai.Label(p) + " לא נמצא במחשב. נסו שוב, או התקינו לפי ההוראות."
                            : Ai.ProblemText(p, kind);
                        // The temporary dig failure is worth exactly one retry.
                        if (kind != Ai.InstallProblem.TemporaryDig) break;
                    }
                }
                catch (Exception ex) { why = "ההתקנה לא הצליחה: " + ex.Message; Log.Write("ai: install " + p + " " + ex); }
                Ui(delegate
                {
                    if (why != null) { state[i] = St.Failed; failure[i] = why; RenderChip(); return; }
                    // Unknown, so AfterInstall's fresh detection sets the real state.
                    state[i] = St.Unknown;   // let AfterInstall decide, exactly as for an existing install
                    Add(Msg.K.Info, Ai.Label(p) + " הותקן. עכשיו מתחברים.");
                    AfterInstall(p);
                });
            }) { IsBackground = true, Name = "ralvenor-ai-install" }.Start();
        }

        /// <summary>
        /// Unlike Check, this is not guarded and always overwrites the state. A fresh install that
        /// is signed out goes straight on to SignIn.
        /// </summary>
        private void AfterInstall(Provider p)
        {
            int i = (int)p;
            state[i] = St.Checking;
            RenderChip();
            new Thread(delegate ()
            {
                ToolStatus s = Ai.Detect(p);
                Ui(delegate
                {
                    found[i] = s;
                    state[i] = s.Installed ? (s.SignedIn ? St.Ready : St.SignedOut) : St.Missing;
                    RenderChip();
                    if (state[i] == St.SignedOut) SignIn(p);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>The tool's own sign-in, in the background: it opens a browser and waits there.</summary>
        private void SignIn(Provider p)
        {
            int i = (int)p;
            string program = Spawn.Find(Ai.Program(p));
            if (program == null) { state[i] = St.Missing; RenderChip(); return; }
            // Antigravity never runs its login here. It waits for the person to open its own
            // window from the chip.
            if (p == Provider.Antigravity) { state[i] = St.AgyWindow; RenderChip(); return; }
            state[i] = St.SigningIn;
            RenderChip();
            new Thread(delegate ()
            {
                bool ok = false;
                string email = null, plan = null;
                try
                {
                    // Sign-in gets up to five minutes. Success is judged by a fresh Detect
                    // afterwards, not by the exit code.
                    ValueTuple<int, string> r = Spawn.Run(program, Ai.Login(p), 5 * 60 * 1000);
                    Log.Write("ai: sign-in " + p + " exit " + r.Item1);
                    ToolStatus s = Ai.Detect(p);
                    ok = s.SignedIn; email = s.Email; plan = s.Plan;
                    // The fresh details are stored even when sign-in did not finish, so the
                    // tooltip reflects what was found.
                    Ui(delegate { found[i] = s; });
                }
                catch (Exception ex) { Log.Write("ai: sign-in " + p + " " + ex.GetType().Name + " " + ex.Message); }
                Ui(delegate
                {
                    if (!ok)
                    {
                        state[i] = St.Failed;
                        failure[i] = "ההתחברות לא הושלמה. נסו שוב, או התחברו בעצמכם לפי ההוראות.";
                        RenderChip();
                        return;
                    }
                    state[i] = St.Ready;
                    RenderChip();
                    // A free ChatGPT account has no Codex; say so instead of failing a turn later.
                    if (string.Equals(plan, "free", StringComparison.OrdinalIgnoreCase))
                        Add(Msg.K.Error, "ההתקנה הצליחה, אבל לחשבון אין מנוי מתאים (" + plan + ").");
                    else
                        Add(Msg.K.Info, "מחוברים ל-" + Ai.Label(p) + (email != null ? " (" + email + ")" : "") + ". אפשר לכתוב בקשה.");
                });
            }) { IsBackground = true, Name = "ralvenor-ai-signin" }.Start();
        }

        /// <summary>
        /// Antigravity has no non-interactive sign-in. So its own window is opened, the person
        /// signs in once, and everything afterwards runs headless against what it stored.
        /// Checked on a timer, not on the process ending.
        /// </summary>
        private void AgyWindow()
        {
            string program = Spawn.Find(Ai.Program(Provider.Antigravity));
            if (program == null) return;
            try
            {
                // Started from the temp folder, not from AutoCAD's working directory.
                Process.Start(new ProcessStartInfo(program) { UseShellExecute = true, WorkingDirectory = Path.GetTempPath() });
            }
            catch (Exception ex) { Log.Write("ai: agy window " + ex.Message); return; }
            Log.Write("ai: agy sign-in window opened");
            new Thread(delegate ()
            {
                // Five minutes.
                for (int tick = 0; tick < 60; tick++)
                {
                    // The sleep comes first, so the first probe happens five seconds after the
                    // window opens. 60 probes × 5 s give the five minutes.
                    Thread.Sleep(5000);
                    ToolStatus status = Ai.Detect(Provider.Antigravity);
                    if (!status.SignedIn) continue;
                    Ui(delegate
                    {
                        found[(int)Provider.Antigravity] = status;
                        state[(int)Provider.Antigravity] = St.Ready;
                        RenderChip();
                        Add(Msg.K.Info, "מחוברים לגוגל. אפשר לכתוב בקשה.");
                    });
                    return;
                }
                Ui(delegate
                {
                    state[(int)Provider.Antigravity] = St.Failed;
                    failure[(int)Provider.Antigravity] = "ההתחברות לא הושלמה. נסו שוב, או התחברו בעצמכם לפי ההוראות.";
                    RenderChip();
                });
            }) { IsBackground = true, Name = "ralvenor-agy-wait" }.Start();
        }

        /// <summary>
        /// Git for Windows, through winget. Only offered when Claude needs it; without winget
        /// the download page opens instead.
        /// </summary>
        private void InstallGit()
        {
            string winget = Spawn.Find("winget");
            if (winget == null) { Browse("https://git-scm.com/download/win"); return; }
            Add(Msg.K.Info, "מתקין את Git for Windows… (עד כמה דקות)");
            new Thread(delegate ()
            {
                if (!Api.InstallAllowed(Settings.InstallId()))
                {
                    Ui(delegate { Add(Msg.K.Error, "ההתקנה בלחיצה כבויה כרגע. אפשר להתקין מ-git-scm.com/download/win."); });
                    return;
                }
                // Git gets up to ten minutes (10 * 60 * 1000 ms).
                ValueTuple<int, string> r = Spawn.Run(winget, Ai.GitInstall, 10 * 60 * 1000, null, null, true);
                Log.Write("ai: git install exit " + r.Item1 + " | " + Tail(r.Item2, 400));
                Ui(delegate
                {
                    Add(r.Item1 == 0 ? Msg.K.Info : Msg.K.Error,
                        r.Item1 == 0 ? "Git הותקן. שלחו את הבקשה שוב." : "ההתקנה של Git לא הצליחה. אפשר להתקין מ-git-scm.com/download/win.");
                });
            }) { IsBackground = true, Name = "ralvenor-git-install" }.Start();
        }

        /// <summary>
        /// This posts without waiting. Actions posted from one thread run in the order posted.
        /// </summary>
        private void Ui(System.Action a)
        {
            Dispatcher.BeginInvoke(a);
        }

        /// <summary>A message in the log. Safe from any thread.</summary>
        private void Add(Msg.K k, string text, string actionLabel = null, System.Action action = null)
        {
            // From another thread this reposts itself to the UI thread. The message is stamped
            // with turn only when it runs there.
            if (!Dispatcher.CheckAccess()) { Ui(delegate { Add(k, text, actionLabel, action); }); return; }
            msgs.Add(new Msg { Kind = k, Text = text, Turn = turn, ActionLabel = actionLabel, Action = action });
            RenderChat();
        }

        private void NewConversation()
        {
            turns = 0; conversation = null; generation++;
            // One lock guards both lists, the same one PathAllowed takes on the bridge thread.
            lock (said) { said.Clear(); picked.Clear(); }
            // open is cleared with msgs because its entries are messages of msgs.
            msgs.Clear(); open.Clear();
            RenderChat();
        }

        private void RenderChat()
        {
            if (chat == null) return;
            chat.Children.Clear();
            if (msgs.Count == 0)
            {
                chat.Children.Add(new TextBlock { Text = "כתבו מה לשרטט או לשנות בשרטוט הפתוח.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 2) });
                chat.Children.Add(Theme.Note(Footer).Also(delegate(TextBlock n) { n.Margin = new Thickness(0, 0, 0, 4); }));
                chat.Children.Add(LinkButton(examplesOpen ? "הסתרת הדוגמאות" : "דוגמאות ▾", delegate
                {
                    examplesOpen = !examplesOpen;
                    RenderChat();
                }).Also(delegate(Button b) { b.Margin = new Thickness(0, 2, 0, 6); }));
                if (examplesOpen)
                {
                    // Examples stay folded so the empty state stays short; a click puts one in the box.
                    string[] examples =
                    {
                        "חדר 4 על 3 עם קירות 20 ודלת 90",
                        "מדוד את השטח של הפוליליין שבחרתי",
                        "העבר את כל הטקסטים לשכבה TEXT",
                    };
                    foreach (string example in examples)
                    {
                        Button b = new Button { Content = example, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), Height = double.NaN, Padding = new Thickness(8, 3, 8, 3), MinWidth = 0, FontSize = 12 };
                        b.Click += delegate
                        {
                            input.Text = example;
                            input.Focus();
                            input.CaretIndex = example.Length;
                        };
                        chat.Children.Add(b);
                    }
                }
            }
            for (int i = 0; i < msgs.Count; i++)
            {
                Msg m = msgs[i];
                if (m.Kind == Msg.K.Step)
                {
                    // A run's actions fold into one line; the person opens it when curious.
                    int end = i;
                    while (end < msgs.Count && msgs[end].Kind == Msg.K.Step && msgs[end].Turn == m.Turn) end++;
                    int count = end - i;
                    // Runs from earlier turns, and every run once nothing is running, are folded
                    // unless the person opened them. The live turn's steps stay expanded while it
                    // runs.
                    if ((m.Turn < turn || !running) && !open.Contains(m))
                    {
                        // The run is keyed by its first message, which a card removed before it
                        // does not change. open is cleared whenever msgs is.
                        chat.Children.Add(Theme.Styled(new Button
                        {
                            Content = "✓ " + count + " צעדים בשרטוט", HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(4, 4, 0, 0),
                        }, "Link").Also(delegate(Button b) { b.Click += delegate { open.Add(m); RenderChat(); }; }));
                    }
                    else
                    {
                        for (int j = i; j < end; j++) chat.Children.Add(Theme.Styled(new TextBlock { Text = "✓ " + msgs[j].Text, FlowDirection = Rtl(msgs[j].Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight }, "Step"));
                    }
                    // This jumps to the run's last message; the loop's i++ then lands on the first
                    // message after the run.
                    i = end - 1;
                }
                else chat.Children.Add(Bubble(m));
            }
            if (running)
            {
                working = Theme.Styled(new TextBlock { Text = "עובד… " + (int)(DateTime.Now - started).TotalSeconds + " שנ'" }, "Step");
                chat.Children.Add(working);
            }
            else working = null;
            if (send != null) send.Content = running ? "עצור" : "שליחה";
            scroll.ScrollToEnd();
        }

        /// <summary>One message, styled by who it is from.</summary>
        private FrameworkElement Bubble(Msg m)
        {
            if (m.Kind == Msg.K.Info)
                return Theme.Note(m.Text).Also(delegate(TextBlock t) { t.Margin = new Thickness(4, 8, 4, 0); });
            if (m.Kind == Msg.K.Ask) return AskCard(m);
            if (m.Kind == Msg.K.Proposal) return ProposalCard(m);
            StackPanel body = new StackPanel();
            // Line breaks are normalised to \n, and each line becomes its own copyable box. A null
            // text gives one empty line.
            foreach (string line in (m.Text ?? "").Replace("\r", "").Split(new[] { "\n" }, StringSplitOptions.None))
                body.Children.Add(Selectable(line));
            if (m.ActionLabel != null) body.Children.Add(Action(m.ActionLabel, m.Action));
            string style = m.Kind == Msg.K.Me ? "Bubble.Me" : m.Kind == Msg.K.Error ? "Bubble.Error" : "Bubble.Ai";
            return Theme.Styled(new Border { Child = body }, style);
        }

        /// <summary>Copyable text: a read-only box instead of a label, so a model line can be pasted anywhere.</summary>
        private static TextBox Selectable(string text)
        {
            TextBox t = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = double.NaN,
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
                Padding = new Thickness(-6, 0, -6, 0), VerticalContentAlignment = VerticalAlignment.Top };
            t.FlowDirection = Rtl(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            return t;
        }

        /// <summary>
        /// The first strong letter decides. A character from U+0590 to U+08FF (Hebrew and Arabic)
        /// gives right-to-left, and any other letter first gives left-to-right. For example, "12
        /// walls" is left-to-right, while "שכבה TEXT", "123" and an empty string are right-to-left,
        /// the panel's own direction.
        /// </summary>
        private static bool Rtl(string s)
        {
            foreach (char c in s ?? "")
            {
                if (c >= 0x0590 && c <= 0x08FF) return true;
                if (char.IsLetter(c)) return false;
            }
            return true;
        }

        /// <summary>The approval card: what the model wants to run, readable before either button.</summary>
        private FrameworkElement AskCard(Msg m)
        {
            StackPanel body = new StackPanel();
            body.Children.Add(new TextBlock { Text = "העוזר רוצה להריץ קוד AutoLISP. להריץ?", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            TextBox code = new TextBox { Text = m.Text, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12,
                FlowDirection = FlowDirection.LeftToRight, TextWrapping = TextWrapping.Wrap, Height = double.NaN, MaxHeight = 136,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(0, 3, 0, 3) };
            body.Children.Add(code);
            WrapPanel bar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            bar.Children.Add(Action("אשר והרץ", delegate { Answer(true); }, primary: true));
            bar.Children.Add(Action("דחה", delegate { Answer(false); }));
            TextBlock clock = new TextBlock { Text = askLeft + " שנ' מתוך 120", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), FontSize = 11.5, Tag = "left" }
                .Also(delegate(TextBlock t) { t.SetResourceReference(TextBlock.ForegroundProperty, "Dim"); });
            bar.Children.Add(clock);
            body.Children.Add(bar);
            return Theme.Styled(new Border { Child = body }, "Bubble.Ai");
        }

        /// <summary>
        /// While an approval card is up, the whole chat is rebuilt each second so its countdown
        /// redraws. It stops at 0 and never goes negative.
        /// </summary>
        private void AskTick()
        {
            if (asking == null) return;
            askLeft = Math.Max(0, askLeft - 1);
            RenderChat();
        }

        private void Answer(bool yes)
        {
            // answer is set and the waiting thread woken in the same lock, so the bridge thread
            // either sees the value or is still waiting when the pulse comes.
            lock (gate) { answer = yes; Monitor.PulseAll(gate); }
            if (asking != null) { msgs.Remove(asking); asking = null; }
            Add(Msg.K.Info, yes ? "הקוד אושר." : "הקוד נדחה.");
        }

        /// <summary>Called from the bridge's thread: show the card, wait for a click, say so either way.</summary>
        internal bool AskPerson(string text)
        {
            // answer is reset before the card is posted, so a click left over from an earlier card
            // is never read as this card's answer.
            lock (gate) answer = null;
            Ui(delegate
            {
                // 120 here is the countdown shown on the card. Only the two-minute deadline below
                // actually decides.
                askLeft = 120;
                asking = new Msg { Kind = Msg.K.Ask, Text = text, Turn = turn };
                msgs.Add(asking);
                tick.Start();
                RenderChat();
            });
            lock (gate)
            {
                // Two minutes for the person to answer.
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                while (answer == null && DateTime.UtcNow < deadline) Monitor.Wait(gate, 500);
                // Timing out with no answer counts as a refusal, exactly like "reject".
                bool ok = answer == true;
                Log.Write("ai: AutoLISP " + (ok ? "approved" : "refused") + " by the person");
                // On a timeout the card is removed here. When the person did click, Answer has
                // already removed it.
                if (answer == null) Ui(delegate
                {
                    if (asking != null) { msgs.Remove(asking); asking = null; }
                    Add(Msg.K.Info, "עברו שתי דקות בלי תשובה: הקוד לא הורץ.");
                });
                return ok;
            }
        }

        /// <summary>
        /// Whether a file may be read: it must be one the person named in this conversation
        /// or attached to it.
        /// </summary>
        internal bool PathAllowed(string full)
        {
            lock (said) return OtherFile.Named(full, said, picked);
        }

        /// <summary>
        /// Pick a drawing for the assistant to read. It is never written or moved: the path
        /// is then available to this conversation exactly as a path the person typed by hand
        /// (see <see cref="PathAllowed"/>).
        /// </summary>
        private void Attach()
        {
            OpenFileDialog pick = new OpenFileDialog
            {
                Filter = "שרטוטים (*.dwg;*.dxf)|*.dwg;*.dxf",
                CheckFileExists = true, Multiselect = false,
                Title = "שרטוט שהעוזר יקרא (הוא לא משתנה)",
            };
            if (pick.ShowDialog() != true) return;
            // Normalize returns null when the file cannot be attached, and gives the reason in
            // why.
            string path = OtherFile.Normalize(pick.FileName, out string why);
            if (path == null) { Add(Msg.K.Error, "אי אפשר לצרף את הקובץ הזה: " + why); return; }
            // The path is recorded before it goes into the box, so it stays allowed even if the
            // person edits the text. For example, "draw" becomes draw "C:\a.dwg" with a trailing
            // space. An empty box gets no leading space, because of TrimStart.
            lock (said) picked.Add(path);
            // The quoted full path goes into the request.
            input.Text = (input.Text.TrimEnd() + " \"" + path + "\" ").TrimStart();
            input.Focus();
            input.CaretIndex = input.Text.Length;
        }

        /// <summary>
        /// The model proposing to save something it just did as a command. Safe from the
        /// bridge thread: everything here is behind the dispatcher.
        /// </summary>
        internal void Propose(string name, string code, string explanation)
        {
            Ui(delegate
            {
                msgs.Add(new Msg { Kind = Msg.K.Proposal, Name = name, Code = code, Text = explanation, Turn = turn });
                RenderChat();
            });
        }

        /// <summary>Tell the person a model proposal was held by policy. Safe from any thread.</summary>
        internal void Refused(string name, string why)
        {
            Add(Msg.K.Error, "העוזר הציע פקודה" + (string.IsNullOrEmpty(name) ? "" : " בשם " + name) + " שאי אפשר לשמור, כי היא עושה משהו שאסור בפקודה קבועה. הסיבה: " + why);
        }

        /// <summary>
        /// Tell the person, in the pane, that the active tool was stopped by the policy
        /// watcher. Safe from any thread.
        /// </summary>
        internal void Vetoed(string tool, string command)
        {
            Add(Msg.K.Error, "הפקודה " + command + " נחסמה בזמן שהכלי " + tool + " רץ: פקודה קבועה לא שומרת, לא טוענת קוד ולא פותחת קבצים.");
        }

        /// <summary>
        /// The approval card: name, what it does, the code itself. Nothing is saved until
        /// the person presses save.
        /// </summary>
        private FrameworkElement ProposalCard(Msg m)
        {
            StackPanel body = new StackPanel();
            // Names are compared ignoring case, so "Room" and "ROOM" count as the same command for
            // the replacement warning.
            bool taken = MyTools.List().Any(delegate(SavedTool t) { return t.Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase); });
            body.Children.Add(new TextBlock { Text = "העוזר מציע פקודה קבועה: " + m.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            if (!string.IsNullOrWhiteSpace(m.Text)) body.Children.Add(Selectable(m.Text));
            body.Children.Add(Theme.Note(
                "אחרי השמירה מקלידים " + m.Name + " בשורת הפקודה, בכל שרטוט, גם אחרי שסוגרים ופותחים את אוטוקאד."
                + (taken ? " יש כבר פקודה בשם הזה, והיא תוחלף." : "")).Also(delegate(TextBlock n) { n.Margin = new Thickness(0, 4, 0, 4); }));
            body.Children.Add(CodeBox(m.Code));
            WrapPanel bar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            bar.Children.Add(Action("שמור כפקודה", delegate { SaveProposal(m); }, primary: true));
            bar.Children.Add(Action("לא עכשיו", delegate { msgs.Remove(m); Add(Msg.K.Info, "הפקודה " + m.Name + " לא נשמרה."); }));
            body.Children.Add(bar);
            return Theme.Styled(new Border { Child = body }, "Bubble.Ai");
        }

        private static TextBox CodeBox(string code)
        {
            return new TextBox { Text = code ?? "", IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12,
                FlowDirection = FlowDirection.LeftToRight, TextWrapping = TextWrapping.Wrap, Height = double.NaN, MaxHeight = 200,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Thickness(0, 3, 0, 3) };
        }

        private void SaveProposal(Msg m)
        {
            // The card is removed before saving, so it is gone whether the save succeeds or not.
            msgs.Remove(m);
            try
            {
                SavedTool t = MyTools.Save(m.Name, m.Code, m.Text);
                Add(Msg.K.Info, "נשמר. מעכשיו מקלידים " + t.Name + " בכל שרטוט. אפשר לראות, להריץ ולמחוק ב\"הכלים שלי\".");
            }
            catch (Exception ex)
            {
                // The refusal is caught again here: the UI is not trusted to be the whole gate.
                Add(Msg.K.Error, "הפקודה לא נשמרה: " + ex.Message);
                Log.Write("tools: save refused " + ex.Message);
            }
            RenderTools();
        }

        /// <summary>The saved-commands list: read, run, delete. Rebuilt on every change, not polled.</summary>
        private void RenderTools()
        {
            if (toolsPanel == null) return;
            toolsPanel.Children.Clear();
            List<SavedTool> list;
            // A list that cannot be read shows as empty and is logged; the panel still draws.
            try { list = MyTools.List(); }
            catch (Exception ex) { list = new List<SavedTool>(); Log.Write("tools: list " + ex.Message); }
            // The count shows on the link even while the list is folded.
            if (toolsLink != null) toolsLink.Content = (toolsOpen ? "סגירת הכלים שלי" : "הכלים שלי") + " (" + list.Count + ")";
            toolsPanel.Margin = toolsOpen ? new Thickness(8, 4, 8, 0) : new Thickness(0);
            if (!toolsOpen) return;
            if (list.Count == 0)
            {
                toolsPanel.Children.Add(Theme.Note("עוד אין פקודות שמורות. בקשו מהעוזר \"תכתוב לי פקודה ש…\", ואחרי שתאשרו היא תופיע כאן."));
                return;
            }
            foreach (SavedTool t in list)
            {
                StackPanel body = new StackPanel();
                body.Children.Add(Theme.Ltr(t.Name).Also(delegate(TextBlock x) { x.FontWeight = FontWeights.SemiBold; }));
                if (!string.IsNullOrWhiteSpace(t.Explanation)) body.Children.Add(new TextBlock { Text = t.Explanation, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
                if (t.Problem != null) body.Children.Add(new TextBlock { Text = t.Problem, TextWrapping = TextWrapping.Wrap, FontSize = 12 }.Also(delegate(TextBlock x) { x.SetResourceReference(TextBlock.ForegroundProperty, "Error"); }));
                WrapPanel bar = new WrapPanel();
                string name = t.Name;
                // Whether code is shown is remembered by name, ignoring case. It survives rebuilds
                // of the list.
                bool shown = codeOpen.Contains(name);
                // Remove returns false when the name was absent, so one click both folds and
                // unfolds.
                bar.Children.Add(LinkButton(shown ? "הסתרת הקוד" : "הקוד", delegate { if (!codeOpen.Remove(name)) codeOpen.Add(name); RenderTools(); }));
                // Run is offered only for an intact command; delete and view are always offered.
                if (t.Intact) bar.Children.Add(LinkButton("הרצה", delegate { MyTools.Run(name); }));
                bar.Children.Add(LinkButton("מחיקה", delegate { DeleteTool(name); }));
                body.Children.Add(bar);
                if (shown) body.Children.Add(CodeBox(ToolStore.Code(t)));
                toolsPanel.Children.Add(Theme.Styled(new Border { Child = body }, "Bubble.Ai"));
            }
        }

        private void DeleteTool(string name)
        {
            // No is the default button, so a stray Enter does not delete.
            if (System.Windows.MessageBox.Show("למחוק את הפקודה " + name + "? אי אפשר לבטל את זה.", "SyriNia",
                    System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                    MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != System.Windows.MessageBoxResult.Yes) return;
            try { MyTools.Delete(name); }
            catch (Exception ex) { Add(Msg.K.Error, "המחיקה לא הצליחה: " + ex.Message); }
            // Forgotten even when deletion failed, so the code starts folded again.
            codeOpen.Remove(name);
            RenderTools();
        }

        /// <summary>Ralvenor.Mcp.exe, resolved next to this assembly: the plugin owns two separate processes that must find each other without a hard-coded version.</summary>
        private static string McpExe()
        {
            // The path is resolved from this assembly's folder, one level up and then into mcp.
            // For example, ...\plugin\x.dll gives ...\mcp\Ralvenor.Mcp.exe, and GetFullPath
            // removes the "..".
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AiPane).Assembly.Location), "..", "mcp", "Ralvenor.Mcp.exe"));
        }

        private void Send()
        {
            string text = input.Text.Trim();
            // An empty request, or one sent while a run is going, is ignored; Ctrl+Enter and the
            // button both end here.
            if (text.Length == 0 || job != null || running) return;
            Provider p = Current;
            int pi = (int)p;
            string program = Spawn.Find(Ai.Program(p));
            if (program == null)
            {
                state[pi] = St.Missing;
                RenderChip();
                Add(Msg.K.Error, Ai.Label(p) + " לא מותקן. אפשר להתקין אותו בלחיצה למעלה.");
                return;
            }
            // These checks come before turn is advanced or the box is cleared, so a refused send
            // leaves the text and the conversation untouched.
            if (!File.Exists(McpExe()))
            {
                Add(Msg.K.Error, "חסר הקובץ " + McpExe() + ". התקינו את התוסף מחדש.");
                return;
            }
            string context;
            // The drawing context is read before the box is cleared, so if reading fails, the
            // person's text is kept.
            try { context = Acad.Context(); }
            catch (Exception ex) { Add(Msg.K.Error, "לא הצלחתי לקרוא את השרטוט: " + ex.Message); return; }
            input.Clear();
            // turn is advanced before the person's message is added, so that message and this
            // run's steps share the new turn.
            turn++;
            // The request is recorded so a file path typed in it becomes readable through
            // PathAllowed.
            lock (said) said.Add(text);
            Add(Msg.K.Me, text);
            running = true;
            started = DateTime.Now;
            tick.Start();
            RenderChat();
            string prompt = context + "\n" + text;
            // claudeFallback is read at send time, so a switch made by an earlier run carries over
            // to this one.
            new Thread(delegate () { Run(p, program, prompt, claudeFallback); }) { IsBackground = true, Name = "ralvenor-ai" }.Start();
        }

        private object savedDyn;
        private object savedOsnapCoord;

        /// <summary>
        /// Dynamic input and OSNAPCOORD, touched only while a tool is running and always
        /// put back: dynamic input is switched off, and OSNAPCOORD=1 lets typed coordinates
        /// win over running object snaps.
        /// </summary>
        private void PrepareAcad(bool on)
        {
            // Invoke, not BeginInvoke: the worker must not start the child, or report done, until
            // the variables have actually changed.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(new System.Action(delegate { PrepareAcad(on); })); return; }
            try
            {
                if (on)
                {
                    // The current values are read before being overwritten. They are what the
                    // restore puts back.
                    savedDyn = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("DYNMODE");
                    savedOsnapCoord = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("OSNAPCOORD");
                    Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("DYNMODE", 0);
                    Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("OSNAPCOORD", 1);
                }
                else if (savedDyn != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("DYNMODE", savedDyn);
                    Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("OSNAPCOORD", savedOsnapCoord);
                    savedDyn = null; savedOsnapCoord = null;
                }
            }
            catch (Exception ex) { Log.Write("ai: sysvars " + ex.Message); }
        }

        /// <summary>
        /// The send worker. AutoCAD freezes for as long as anything on the main thread waits
        /// on a process, so the child runs in the background and reports back through the
        /// dispatcher. Doing CAD work from a second thread is safe only because every
        /// AutoCAD-touching call in this assembly already dispatches to the main thread.
        /// </summary>
        private void Run(Provider p, string program, string text, bool fallback)
        {
            // The assistant flag is checked on the worker. Done is still required because Send
            // already set running.
            if (!Api.Allows(Api.Flags(Settings.InstallId()), "ai"))
            {
                Add(Msg.K.Error, "העוזר כבוי כרגע (או שאין חיבור לשרת).");
                Done();
                return;
            }
            string tokenFile = null;
            bool agyRule = false, retry = false;
            int mine = generation;
            Process proc = null;
            try
            {
                // One bridge is made per pane and kept for all later runs. Its Port and Token stay
                // the same across turns.
                if (bridge == null) bridge = new BridgeServer(Acad.Tool);
                // The folder is named by AutoCAD's process id, so two AutoCAD sessions never share
                // a token file or a working directory.
                string dir = Path.Combine(Path.GetTempPath(), "ralvenor-ai-" + Process.GetCurrentProcess().Id);
                Directory.CreateDirectory(dir);
                tokenFile = Path.Combine(dir, "token");
                // The bridge token reaches the MCP process through a file in this per-process
                // folder, not on the command line. The finally block deletes it however the run
                // ends.
                File.WriteAllText(tokenFile, bridge.Token);
                string mcp = McpExe();
                Launch l = Ai.Build(p, text, turns, conversation, fallback, mcp, bridge.Port, tokenFile, dir);
                if (l.ConfigPath != null) File.WriteAllText(l.ConfigPath, l.ConfigJson);

                // Antigravity gets its approval rule and its MCP registration only around this run.
                if (p == Provider.Antigravity)
                {
                    // The flag is set before AllowAgy, so the finally block removes the rule even
                    // if AllowAgy throws partway.
                    agyRule = true;
                    Ai.AllowAgy(Ai.AgySettings);
                    // The registration is given up to 30 seconds (30 * 1000 ms). Its result is not
                    // checked; a failed registration shows up in the run itself.
                    Spawn.Run(program, Ai.AgyRegister(mcp, bridge.Port, tokenFile), 30 * 1000);
                }

                KeyValuePair<string, string> cmdline = Spawn.CommandLine(program, l.Args);
                ProcessStartInfo si = new ProcessStartInfo(cmdline.Key, cmdline.Value)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                };
                si.EnvironmentVariables.Remove("CLAUDECODE");            // AutoCAD can inherit it if started from a terminal: claude then takes its nested path
                si.EnvironmentVariables.Remove("CLAUDE_CODE_ENTRYPOINT"); // or it assumes an SDK host and waits for control messages nobody sends
                Log.Write("ai: start " + p + " turn " + turns + (fallback ? " (fallback model)" : ""));
                // The system variables are switched before the child starts, so the first command
                // it sends already sees them.
                PrepareAcad(true);
                proc = Process.Start(si);
                // Setting job is what lets Stop kill the child and makes Send refuse a second
                // request while this one runs.
                job = proc;

                // stdin off this thread too, so a full pipe never blocks reading stdout.
                byte[] stdin = Encoding.UTF8.GetBytes(l.Stdin);
                new Thread(delegate ()
                {
                    try { proc.StandardInput.BaseStream.Write(stdin, 0, stdin.Length); proc.StandardInput.Close(); }
                    catch { }
                }) { IsBackground = true }.Start();
                StringBuilder errText = new StringBuilder();
                // Standard error is drained on its own thread while this one reads standard
                // output. If nothing read it, a child that fills the error pipe would block,
                // standard output would never end, and the loop below would wait forever.
                Thread drainErr = new Thread(delegate () { try { errText.Append(proc.StandardError.ReadToEnd()); } catch { } }) { IsBackground = true };
                drainErr.Start();

                List<AiEvent> events = new List<AiEvent>();
                string error = null, pending = "";
                bool toolRan = false;
                string raw;
                // This reads until the child closes standard output, normally when it exits. Each
                // line is parsed by the current tool's own format, and its events are shown before
                // the next line is read, so replies and steps appear live.
                while ((raw = proc.StandardOutput.ReadLine()) != null)
                {
                    events.Clear();
                    string result = null;
                    if (p == Provider.Claude) result = Ai.ClaudeLine(raw, events, ref toolRan);
                    else if (p == Provider.Codex) Ai.CodexLine(raw, events);
                    else result = Ai.AgyLine(raw, events, ref pending);
                    // A parser returns non-null only for an error. A later error replaces an
                    // earlier one, so the last reported error is the one shown.
                    if (result != null) error = result;       // non-null only when it is an error: say so, do not swallow it
                    foreach (AiEvent e in events) if (e.What != AiEvent.Kind.Conversation || mine == generation) Show(e, ref toolRan);
                }
                // Standard output has already ended here. The wait is only to make ExitCode
                // readable.
                proc.WaitForExit();
                // The stderr reader gets at most two seconds more, so a stuck pipe cannot hold up
                // Done.
                drainErr.Join(2000);
                // Exit code 0 alone is not success. A tool that exits 0 after reporting an error
                // still counts as failed, and turns is not advanced.
                bool ok = proc.ExitCode == 0 && error == null;
                Log.Write("ai: exit " + proc.ExitCode + (error != null ? " error: " + Cut(error, 200) : ""));
                // job is cleared and the system variables restored before any message is shown. A
                // Send prompted by that message then finds no job, and AutoCAD's settings are
                // back.
                job = null;
                PrepareAcad(false);
                // error may be null, which concatenates as empty, so the stderr text alone still
                // reaches NeedsGit and ShouldRetry.
                string why = error + " " + errText;
                // The order matters. A missing Git comes first, with its own install button. Then
                // comes one switch to the fallback model, and only if this run was not already on
                // it. Then any reported error, and last the final 600 characters of stderr.
                if (!ok && p == Provider.Claude && Ai.NeedsGit(why)) Add(Msg.K.Error, "Claude צריך את Git for Windows.", "התקנת Git בלחיצה", InstallGit);
                else if (!ok && p == Provider.Claude && !fallback && Ai.ShouldRetry(why, toolRan))
                {
                    Add(Msg.K.Info, "המודל הראשי לא זמין בחשבון הזה, עובר למודל חלופי עד שאוטוקאד ייסגר…");
                    // This is static, so every later send in this AutoCAD session starts on the
                    // fallback model, not just the retry below.
                    claudeFallback = true;
                    retry = true;
                }
                else if (error != null) Add(Msg.K.Error, error);
                else if (!ok)
                {
                    string tail = errText.ToString().Trim();
                    if (tail.Length > 600) tail = tail.Substring(tail.Length - 600);
                    Add(Msg.K.Error, tail.Length > 0 ? tail : "כלי ה-AI נעצר.");
                }
                // turns counts successful runs of this conversation only. It goes to Ai.Build on
                // the next send together with conversation.
                if (ok && mine == generation) turns++;
            }
            catch (Exception ex) { Log.Write("ai: " + ex.GetType().Name + " " + ex.Message); Add(Msg.K.Error, "שגיאה: " + ex.Message); if (job != null) Spawn.Kill(job.Id); job = null; PrepareAcad(false); }
            finally
            {
                // Every run ends the same way wherever it ended: the registration and the
                // approval rule are removed and the secret is deleted. Each guarded on its
                // own, so one step's failure cannot skip the next.
                if (agyRule) { try { Spawn.Run(program, new List<string> { "mcp", "remove", "ralvenor" }, 30 * 1000); } catch (Exception ex) { Log.Write("ai: agy mcp remove " + ex.Message); } }
                if (agyRule) { try { Ai.RemoveAgyRule(Ai.AgySettings); } catch (Exception ex) { Log.Write("ai: agy rule " + ex.Message); } }
                if (tokenFile != null) { try { File.Delete(tokenFile); } catch { } }
                proc?.Dispose();
            }
            // The retry runs only after the finally block, so the token file, the MCP registration
            // and the approval rule are removed first and then created again by the second Run. It
            // recurses at most once, because it passes fallback = true.
            if (retry)
            {
                Run(p, program, text, true);
                return;
            }
            Done();
        }

        /// <summary>One thing the model said or did, shown as it happens. Safe from the worker thread.</summary>
        private void Show(AiEvent e, ref bool toolRan)
        {
            if (e.What == AiEvent.Kind.Said) { Add(Msg.K.Ai, e.Value); return; }
            if (e.What == AiEvent.Kind.Action) { toolRan = true; Add(Msg.K.Step, e.Value.TrimStart('▸', ' ')); return; }
            if (e.What == AiEvent.Kind.Error) { Add(Msg.K.Error, e.Value); Log.Write("ai: tool error " + Cut(e.Value, 200)); return; }
            if (e.What == AiEvent.Kind.Conversation) { conversation = e.Value; return; }
        }

        /// <summary>
        /// Cut("abcdef", 3) gives "abc…". Unlike Tail, it does not accept null.
        /// </summary>
        private static string Cut(string s, int n) { return s.Length <= n ? s : s.Substring(0, n) + "…"; }

        /// <summary>
        /// Tail("abcdef", 3) gives "def". Null gives "".
        /// </summary>
        private static string Tail(string s, int n) { return (s ?? "").Length <= n ? (s ?? "") : s.Substring(s.Length - n); }

        private void Done()
        {
            if (!Dispatcher.CheckAccess()) { Ui(Done); return; }
            running = false;
            // The timer is shared with the approval countdown, so it keeps running if a card is
            // still waiting when the run ends.
            if (asking == null) tick.Stop();
            RenderChat();
        }

        /// <summary>Kill the tool if it is running: the button is Stop mid-run, not only after it has failed.</summary>
        public void Stop()
        {
            // job is copied to a local first, because the worker can set it to null at any moment.
            Process p = job;
            if (p == null) return;
            Spawn.Kill(p.Id);
            Log.Write("ai: stopped by the person");
        }

        private void NewsToggle()
        {
            newsOpen = !newsOpen;
            // Build redraws everything, which relabels the toggle.
            Build();
        }     // rebuild and relabel

        private void Dismiss()
        {
            Updates.Dismiss(latest);
            // Dismiss is given the version shown, so the notice returns only for a newer one.
            Build();
        }                         // gone until something newer ships
    }
}

/*
 * Builds the plugin's own ribbon tab, with an import panel and a tools panel of large buttons, and
 * keeps it present and themed. Install either adds the tab at once or waits for the ribbon to
 * appear. It also watches system variables: a workspace change re-adds the tab, and a colour-theme
 * change redraws the icons and rethemes the AI palette and live map. Each button is recorded in
 * Buttons with its icon key so SetIcons can redraw it. Clicking a button runs Handler, which sends
 * the button's command string to the active drawing.
 */
using System;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using Ralvenor.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// A ribbon tab of our own. It is added at startup, or once the ribbon exists, and again
    /// whenever the workspace changes, since the tab may not survive the switch.
    /// </summary>
    static class Ribbon
    {
        /// <summary>
        /// Add looks the tab up by this Id and returns early when it finds it, so the tab is never
        /// added twice.
        /// </summary>
        const string TabId = "RALVENOR_TAB";

        /// <summary>
        /// Each call attaches another SystemVariableChanged handler, so this is meant to run once
        /// per session.
        /// </summary>
        public static void Install()
        {
            // Before the ribbon exists, OnItem is hooked to wait for it; otherwise the tab is
            // built now.
            if (ComponentManager.Ribbon == null) ComponentManager.ItemInitialized += OnItem;
            else Add();

            AcApp.SystemVariableChanged += (s, e) =>
            {
                // After a workspace switch Add runs again. If the tab survived, FindTab finds it
                // and nothing is rebuilt.
                if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase)) Add();
                // The shell's day/night toggle.
                else if (e.Name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase))
                {
                    SetIcons();
                    AiPalette.Retheme();
                    LiveMap.Retheme();
                }
            };
        }

        /// <summary>
        /// ItemInitialized can fire many times before the ribbon exists. The handler stays hooked
        /// until then, and unhooks itself before building so the tab is built only once.
        /// </summary>
        static void OnItem(object sender, EventArgs e)
        {
            if (ComponentManager.Ribbon == null) return;
            ComponentManager.ItemInitialized -= OnItem;
            Add();
        }

        static void Add()
        {
            var ribbon = ComponentManager.Ribbon;
            // The early return covers both cases: no ribbon yet, or the tab already there.
            if (ribbon == null || ribbon.FindTab(TabId) != null) return;

            // A rebuild drops the buttons of a tab lost in a workspace switch. SetIcons then
            // touches only the buttons about to be added.
            Buttons.Clear();
            var imports = new RibbonPanelSource { Title = "ייבוא" };
            // The arguments are label, command name, icon key for Icons.Render, and tooltip text.
            imports.Items.Add(Button("גושים וחלקות", "RALVENOR_PARCELS", "parcels",
                "גבולות גושים וחלקות ומספריהם מהמרכז למיפוי ישראל"));
            imports.Items.Add(Button("תב\"עות", "RALVENOR_PLANS", "plans",
                "כל התוכניות שחלות על נקודה, כתובת או גוש וחלקה, כל אחת בשלמותה"));
            imports.Items.Add(Button("מבנים", "RALVENOR_BUILDINGS", "buildings", "קווי מבנים מ-OpenStreetMap"));
            imports.Items.Add(Button("דרכים", "RALVENOR_ROADS", "roads", "קווי דרכים מ-OpenStreetMap"));
            imports.Items.Add(Button("קווי גובה", "RALVENOR_CONTOURS", "contours",
                "קווי גובה בערך, בדיוק של כ-30 מטר"));
            imports.Items.Add(Button("מפה חיה", "RALVENOR_LIVEMAP", "livemap",
                "GovMap או Google Maps בחלון צד, במקום שעל המסך. להתמצאות בלבד, לא נשמר בשרטוט"));

            // The panel title drops the "0.7.0-" prefix, so "0.7.0-ralvenor.12" shows as "ralvenor.12".
            var tools = new RibbonPanelSource { Title = "ParametriCAD " + Core.Version.Text.Replace("0.7.0-", "") };
            // The tools panel holds the AI, feedback and web-site commands, built the same way as
            // the imports.
            tools.Items.Add(Button("עוזר AI", "RALVENOR_AI", "ai", "Claude, GPT או Google, עם המנוי שלכם"));
            tools.Items.Add(Button("פידבק", "RALVENOR_FEEDBACK", "feedback", "פותח את טופס הפידבק באתר"));
            tools.Items.Add(Button("MELSALIO", "RALVENOR_ELVABEX", "rtpt",
                "כלים למשרד מ-ELVABEX, החברה שאני ממייסדיה. נפתח בדפדפן, בלי להעביר שום פרט עליכם"));

            // The Id lets a later Add detect this tab.
            var tab = new RibbonTab { Title = "ParametriCAD", Id = TabId };
            tab.Panels.Add(new RibbonPanel() { Source = imports });
            tab.Panels.Add(new RibbonPanel() { Source = tools });
            ribbon.Tabs.Add(tab);
            // Icons are set only after every button is registered, using the current theme.
            SetIcons();
            Log.Write("ribbon: tab added");
        }


        /// <summary>Every ribbon button kept here so its icon can be swapped when the theme changes.</summary>
        static readonly System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<RibbonButton, string>> Buttons =
            new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<RibbonButton, string>>();

        /// <summary>
        /// MapDraw.Dark chooses the palette. Each button gets a 16 px small image and a 32 px large
        /// image, both rendered at 96 dpi. A failing icon is logged and the loop goes on with the
        /// rest.
        /// </summary>
        static void SetIcons()
        {
            bool dark = MapDraw.Dark();
            foreach (var kv in Buttons)
            {
                try
                {
                    kv.Key.Image = Icons.Render(kv.Value, dark, 16, 96);
                    kv.Key.LargeImage = Icons.Render(kv.Value, dark, 32, 96);
                }
                catch (Exception ex) { Log.Write("ribbon: icon " + kv.Value + " " + ex.Message); }
            }
        }

        /// <summary>
        /// Builds one large vertical button. For "RALVENOR_PARCELS" the tooltip ends with
        /// "(RALVENOR_PARCELS)" and CommandParameter becomes "_RALVENOR_PARCELS ". Every button
        /// gets its own Handler.
        /// </summary>
        static RibbonButton Button(string text, string command, string icon, string tip)
        {
            var b = new RibbonButton
            {
                Text = text, ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large, Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = tip + " (" + command + ")",
                CommandParameter = "_" + command + " ",
                CommandHandler = new Handler(),
            };
            // The button is registered so a theme change can swap its icon.
            Buttons.Add(new System.Collections.Generic.KeyValuePair<RibbonButton, string>(b, icon));
            return b;
        }

        /// <summary>Sends the button's command string, "_NAME " with its trailing space as the
        /// Enter, to the active drawing.</summary>
        sealed class Handler : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object p) => true;
            public void Execute(object p)
            {
                // The code expects the clicked button as p. Anything else, a button without a
                // string parameter, or no active drawing makes the click do nothing.
                var item = p as RibbonButton;
                var text = item?.CommandParameter as string;
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                // The command is queued to the active document, with activation on and
                // command-line echo off.
                if (text != null && doc != null) doc.SendStringToExecute(text, true, false, false);
            }
        }
    }
}

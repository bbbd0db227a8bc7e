using System;
// AutoCAD's Runtime namespace has an Exception too: a plain catch means any exception.
using Exception = System.Exception;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace Ralvenor.Plugin;

/// <summary>הלוח הנעגן של עוזר ה-AI; נפתח מהכפתור בסרגל הכלים.</summary>
internal static class AiPalette
{
    static PaletteSet? set;
    static AiPane? pane;

    /// <summary>מציג את הלוח (ויוצר אותו בפעם הראשונה), ואז קורא
    /// ל-AiPane.CheckAll.</summary>
    public static void Show()
    {
        // Created and wired only once. Running this on every Show would add another OnVeto handler
        // each time, and each veto would then appear repeatedly.
        if (set == null)
        {
            pane = new AiPane(MapDraw.Dark());
            set = new PaletteSet("ParametriCAD — עוזר AI", new Guid("6b7c1a52-8e0f-4c55-9a43-3e1f2d0c7a91"))
            {
                Style = PaletteSetStyles.ShowPropertiesMenu
                      | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(300, 320),
            };
            set.AddVisual("עוזר AI", pane);
            Acad.Confirm     = pane.AskPerson;
            Acad.PathAllowed = pane.PathAllowed;
            // הצעות הסוכן וסירובים מוצגים בפאנל.
            Acad.ShowProposal = pane.Propose;
            Acad.ShowRefusal  = pane.Refused;
            // גם וטו משכבת הכלים מוצג בפאנל.
            ToolGuard.OnVeto += pane.Vetoed;
        }
        set.Visible = true;
        // The pane is created together with the set, so it is non-null here.
        pane!.CheckAll();
    }

    /// <summary>מעביר את KeepFocus ללוח, אם הוא כבר נוצר.</summary>
    public static void KeepFocus(bool on)
    {
        try { if (set != null) set.KeepFocus = on; }
        catch (System.Exception e) { Core.Log.Write($"ai: keepfocus {e.Message}"); }
    }

    /// <summary>
    /// Does nothing before the first Show.
    /// </summary>
    public static void Retheme() => pane?.Retheme(MapDraw.Dark());

    /// <summary>עוצר את הסוכן שרץ בפאנל.</summary>
    public static void StopRunning() => pane?.Stop();

    /// <summary>ניקוי ברקע: מסיר את כלל ה-agy מההגדרות ואת רישום
    /// ה-MCP הישן של ralvenor.</summary>
    public static void RemoveStaleAgyEntry()
    {
        // Runs off the UI thread so the cleanup doesn't block the application. As a background
        // thread it never keeps the process alive on exit.
        var t = new Thread(() =>
        {
            try { Core.Ai.RemoveAgyRule(Core.Ai.AgySettings); }
            catch (Exception e) { Core.Log.Write($"ai: stale agy rule {e.Message}"); }
            // Separate try, so a failed rule removal doesn't skip removing the MCP entry.
            try
            {
                var exe = Core.Spawn.Find(Core.Ai.Program(Core.Provider.Antigravity));
                // If the program isn't found, the MCP removal is skipped.
                if (exe != null)
                    Core.Spawn.Run(exe, new List<string> { "mcp", "remove", "ralvenor" }, 30000);
            }
            catch (Exception e) { Core.Log.Write($"ai: stale agy entry {e.Message}"); }
        })
        { IsBackground = true, Name = "ralvenor-agy-cleanup" };
        t.Start();
    }
}

internal sealed class Msg
{
    public enum K { Me, Ai, Step, Error, Info, Ask, Proposal }
    public K Kind;
    public string Text;
    public string Name;          // כפתור אישור
    public string Code;          // תצוגה מקדימה: הקוד שיפעל
    public int Turn;                  // ask: מי שאלה
    public string ActionLabel;
    public string Link;
    public Action? Action;
}

// Stands in for AutoCAD's window pieces: palette sets (Autodesk.AutoCAD.Windows) and the ribbon
// (Autodesk.Windows, AdWindows). They keep what they are given; nothing is shown. The ribbon's
// WPF-typed members compile against WPF's reference assemblies and do not load under Mono.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    public enum DockSides { Right = 0x2000 }

    /// <summary>A dockable window of palettes, each a WPF control with a name.</summary>
    public class PaletteSet
    {
        readonly List<KeyValuePair<string, object>> palettes = new List<KeyValuePair<string, object>>();
        DockSides dock;

        public PaletteSet(string name, Guid toolId) { }

        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public bool Visible { get; set; }
        public bool KeepFocus { get; set; }

        public DockSides Dock
        {
            get => dock;
            set
            {
                if (!Enum.IsDefined(typeof(DockSides), value)) throw new ArgumentException("not a side: " + value);
                dock = value;
            }
        }

        public void AddVisual(string name, System.Windows.Media.Visual control) =>
            palettes.Add(new KeyValuePair<string, object>(name, control));
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Large = 1 }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
    }

    /// <summary>A button: clicking it hands CommandParameter to CommandHandler. Its WPF members keep it from loading under Mono.</summary>
    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }

    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>The ribbon exists once AutoCAD's window is up; until then Ribbon is null.</summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; internal set; }
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        internal static void OnItemInitialized() => ItemInitialized?.Invoke(null, new RibbonItemEventArgs());
    }
}

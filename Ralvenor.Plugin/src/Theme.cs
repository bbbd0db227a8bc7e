/*
 * Gives WPF windows their shared colours, styles and small building blocks. Load reads the
 * embedded Theme.xaml, replaces each $name$ placeholder with a day or night colour, and parses the
 * result into a ResourceDictionary. Apply merges that dictionary into a window and sets fixed
 * right-to-left chrome. The helpers bind styles and brushes by resource key with
 * SetResourceReference. Keys such as "Chip", "Section", "Label", "Note", "Surface" and "Line"
 * therefore resolve only inside a window whose merged dictionary defines them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Ralvenor.Plugin
{
    /// <summary>
    /// One place where every WPF window gets its colours, typography and chrome from,
    /// in a day and a night palette.
    /// </summary>
    static partial class Theme
    {
        /// <summary>
        /// Every call reads and parses the XAML anew and returns a fresh dictionary.
        /// </summary>
        public static ResourceDictionary Load(bool dark)
        {
            string xaml;
            // The name must match the embedded resource exactly. Otherwise
            // GetManifestResourceStream returns null and the StreamReader constructor throws
            // ArgumentNullException.
            using (var s = typeof(Theme).Assembly.GetManifestResourceStream("Ralvenor.Plugin.Resources.Theme.xaml"))
            using (var r = new StreamReader(s)) xaml = r.ReadToEnd();

            // Each pair is a placeholder name and a hex colour, and Replace changes every
            // occurrence. In dark mode "$bg$" becomes "#2E343E" and "$accent$" becomes "#3C9BE0".
            // The $ delimiters keep "$accent$" from matching inside "$accentHover$". A placeholder
            // missing from the list stays in the text unchanged.
            foreach (var t in dark ? new[] {
                new[]{"bg","#2E343E"},new[]{"surface","#3B4453"},new[]{"field","#262B33"},
                new[]{"border","#4A5363"},new[]{"text","#E8EBEF"},new[]{"dim","#A7B0BD"},
                new[]{"accentHover","#57ADEB"},new[]{"accent","#3C9BE0"},new[]{"error","#E5806E"},
                new[]{"ok","#6CC36C"},new[]{"warn","#E0B04A"} }
                : new[]{
                new[]{"bg","#F3F4F6"},new[]{"surface","#FFFFFF"},new[]{"field","#FFFFFF"},
                new[]{"border","#C9CED6"},new[]{"text","#1F2329"},new[]{"dim","#5B6470"},
                new[]{"accentHover","#2A80C8"},new[]{"accent","#1F6FB2"},new[]{"error","#B3412E"},
                new[]{"ok","#2E8B3E"},new[]{"warn","#B7791F"}})
                xaml = xaml.Replace("$" + t[0] + "$", t[1]);

            // The resource's root element must be a ResourceDictionary, or this cast throws.
            return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        /// <summary>Apply the theme to a window. Call once, right after InitializeComponent.</summary>
        public static void Apply(Window w, bool dark, string title)
        {
            // Another call would merge a second dictionary, which is why the summary asks for a
            // single call.
            w.Resources.MergedDictionaries.Add(Load(dark));
            w.Title = title;
            // Width is fixed; height follows the content.
            w.Width = 560; w.SizeToContent = SizeToContent.Height;
            w.ResizeMode = ResizeMode.NoResize;
            w.ShowInTaskbar = false;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Right-to-left layout suits the Hebrew interface. Ltr exists to keep Latin tokens
            // left to right inside it.
            w.FlowDirection = FlowDirection.RightToLeft;
            w.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            w.FontSize = 13;
            w.UseLayoutRounding = true;
            // Background and foreground come from the "Bg" and "Text" keys of the merged
            // dictionary, not from fixed colours.
            w.SetResourceReference(Window.BackgroundProperty, "Bg");
            w.SetResourceReference(Window.ForegroundProperty, "Text");
        }

        /// <summary>An optional picture above a title and subtitle on a surface strip.</summary>
        public static FrameworkElement Header(string image, string title, string subtitle)
        {
            var stack = new StackPanel();
            // Jpg returns null when there is no picture, and then the header is just the text
            // strip.
            var src = Jpg(image);
            // The image is set left to right so the window's RTL flow does not mirror it.
            if (src != null) stack.Children.Add(new System.Windows.Controls.Image {
                Source = src, Stretch = System.Windows.Media.Stretch.Uniform,
                FlowDirection = System.Windows.FlowDirection.LeftToRight });

            var text = new StackPanel { Margin = new Thickness(20, 10, 20, 12) };
            text.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = subtitle, FontSize = 13,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            // A one-pixel bottom border on the strip separates the header from the content below.
            var panel = new System.Windows.Controls.Border { Child = text,
                BorderThickness = new Thickness(0, 0, 0, 1) };
            panel.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Surface");
            panel.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Line");
            stack.Children.Add(panel);
            return stack;
        }

        /// <summary>A compact metadata chip for a result row.</summary>
        public static Border Chip(string text)
        {
            // The "Chip" style supplies the chip's padding and background. Only the font size is
            // set here.
            return Styled(new Border { Child = new TextBlock { Text = text, FontSize = 11 } }, "Chip");
        }

        public static Border Section(string label, UIElement content)
        {
            var stack = new StackPanel();
            // A null label leaves the section without a heading and holds only the content.
            if (label != null) stack.Children.Add(Styled(new TextBlock { Text = label }, "Label"));
            stack.Children.Add(content);
            return Styled(new Border { Child = stack }, "Section");
        }

        // Looks the style up by key, so it follows whichever theme dictionary is merged in.
        public static T Styled<T>(T e, string key) where T : FrameworkElement
        {
            // This is a dynamic reference rather than FindResource. The style is looked up where
            // the element ends up and follows a change to the merged dictionary.
            e.SetResourceReference(FrameworkElement.StyleProperty, key);
            return e;
        }

        public static TextBlock Note(string text) => Styled(new TextBlock { Text = text }, "Note");

        /// <summary>A Latin token (identifier, number, code) inside RTL text must not be BiDi-mirrored.</summary>
        public static TextBlock Ltr(string text) => new TextBlock
        {
            Text = text, FlowDirection = FlowDirection.LeftToRight
        };
    }
}

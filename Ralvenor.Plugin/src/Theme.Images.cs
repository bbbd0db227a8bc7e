using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralvenor.Plugin
{
    static partial class Theme
    {
        /// <summary>
        /// The picture embedded as Resources/NAME.jpg, or null when the assembly holds none by
        /// that name.
        /// </summary>
        static ImageSource Jpg(string name)
        {
            var s = typeof(Theme).Assembly.GetManifestResourceStream("Ralvenor.Plugin.Resources." + name + ".jpg");
            if (s == null) return null;
            using (s)
            {
                // OnLoad reads the whole picture now, so the stream can close; frozen, any thread may use it.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = s;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}

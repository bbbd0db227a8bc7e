// Stands in for AutoCAD's Autodesk.AutoCAD.Colors: index (ACI), layer, block and true colours,
// and transparency.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte
    {
        ByLayer = 0xC0,
        ByBlock = 0xC1,
        ByColor = 0xC2,
        ByAci = 0xC3,
    }

    public sealed class Color
    {
        readonly short index;
        readonly byte red, green, blue;

        Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method; this.index = index; this.red = red; this.green = green; this.blue = blue;
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            // Index 256 is ByLayer and 0 is ByBlock whatever method is named with them.
            if (colorIndex == 256 || colorMethod == ColorMethod.ByLayer) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
            if (colorIndex == 0 || colorMethod == ColorMethod.ByBlock) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
            if (colorIndex < 0 || colorIndex > 256) throw new ArgumentOutOfRangeException(nameof(colorIndex));
            var rgb = Aci(colorIndex);
            return new Color(ColorMethod.ByAci, colorIndex, rgb[0], rgb[1], rgb[2]);
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public ColorMethod ColorMethod { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public byte Red => red;
        public byte Green => green;
        public byte Blue => blue;

        /// <summary>The index; for a true colour, the index of the nearest colour.</summary>
        public short ColorIndex => ColorMethod == ColorMethod.ByColor ? Nearest(red, green, blue) : index;

        /// <summary>
        /// The RGB of an ACI colour. 1–9 are fixed; 10–249 run through 24 hues, each in five
        /// shades, every odd index the pale version of the one before; 250–255 are greys.
        /// </summary>
        internal static byte[] Aci(int i)
        {
            int[][] fixedColours =
            {
                new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 },
            };
            if (i < 10) { var f = fixedColours[Math.Max(0, i)]; return new[] { (byte)f[0], (byte)f[1], (byte)f[2] }; }
            if (i >= 250) { var g = (byte)(51 + (i - 250) * 204 / 5); return new[] { g, g, g }; }
            int hue = (i - 10) / 10, shade = (i - 10) % 10;
            double level = new[] { 255, 204, 153, 127, 76 }[shade / 2];
            double low = shade % 2 == 1 ? level / 2 : 0;
            // The hue turns 15° a step: red, to yellow at 60°, green at 120° … back to red.
            double h = hue * 15 / 60.0, x = 1 - Math.Abs(h % 2 - 1);
            double[] unit = h < 1 ? new[] { 1, x, 0 } : h < 2 ? new[] { x, 1, 0 } : h < 3 ? new[] { 0, 1, x }
                : h < 4 ? new[] { 0, x, 1 } : h < 5 ? new[] { x, 0, 1 } : new[] { 1, 0, x };
            var rgb = new byte[3];
            for (int k = 0; k < 3; k++) rgb[k] = (byte)Math.Round(low + unit[k] * (level - low));
            return rgb;
        }

        static short Nearest(byte r, byte g, byte b)
        {
            short best = 7;
            double bestDistance = double.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                var c = Aci(i);
                double d = (c[0] - r) * (c[0] - r) + (c[1] - g) * (c[1] - g) + (c[2] - b) * (c[2] - b);
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }
    }

    /// <summary>Alpha 255 is opaque, 0 fully clear.</summary>
    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}
